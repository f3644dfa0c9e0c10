// Stand-in for the Rebex SMTP, mail and certificate libraries (paid licence, not used here).
// It holds only the members that the library calls and hands the work on to MailKit and MimeKit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using MailKit;
using MailKit.Net.Proxy;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Rebex.Mail;
using Rebex.Mime.Headers;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	public enum SmtpSecurity { Unsecure = 0, Implicit = 1, Explicit = 2 }
	public enum SmtpAuthentication { Auto = 0, Plain = 1, Login = 2, CramMD5 = 3, DigestMD5 = 4, Ntlm = 5 }
	[Flags] public enum SmtpExtensions { Pipelining = 1, Chunking = 2 }
	[Flags] public enum DeliveryStatusNotificationConditions { None = 0, Success = 2, Failure = 4, Delay = 8 }
	public enum DeliveryStatusNotificationOriginalMessageMethod { None = 0, HeadersAndContent = 1 }
	public enum SmtpExceptionStatus { ConnectFailure = 0, ProtocolError = 1, Pending = 2 }
	public enum ProxyType { None = 0, Socks4 = 1, Socks4a = 2, Socks5 = 3, HttpConnect = 4 }
	public enum ProxyAuthentication { Basic = 0 }
	public enum TlsVersion { Any = 0 }
	public enum TlsCipherSuite { All = 0 }
	public enum TlsCertificateAcceptance { Accept = 0, Expired = 1, Revoked = 2, UnknownAuthority = 3, Other = 4, Bad = 5 }

	/// <summary>The TLS connection a verifier or request handler is asked about; not used by the callers.</summary>
	public class TlsSocket { }

	public interface ICertificateVerifier
	{
		TlsCertificateAcceptance Verify(TlsSocket socket, string commonName, CertificateChain certificateChain);
	}

	public interface ICertificateRequestHandler
	{
		CertificateChain Request(TlsSocket socket, DistinguishedName[] issuers);
	}

	public static class CertificateRequestHandler
	{
		private class None : ICertificateRequestHandler
		{
			public CertificateChain Request(TlsSocket socket, DistinguishedName[] issuers) { return null; }
		}

		public static ICertificateRequestHandler NoCertificate { get; } = new None();
	}

	public class TlsParameters
	{
		/// <summary>
		/// Version and AllowedSuites are never read in this stub, so unlike Rebex's they do not
		/// limit the TLS versions or cipher suites of the handshake.
		/// </summary>
		public TlsVersion Version { get; set; }
		public TlsCipherSuite AllowedSuites { get; set; }
		public ICertificateVerifier CertificateVerifier { get; set; }
		public ICertificateRequestHandler CertificateRequestHandler { get; set; }
	}

	public class Proxy
	{
		private readonly ProxyType type;
		private readonly string host;
		private readonly int port;
		private readonly NetworkCredential credentials;

		public Proxy(ProxyType proxyType, string host, int port) : this(proxyType, ProxyAuthentication.Basic, host, port, null) { }

		public Proxy(ProxyType proxyType, ProxyAuthentication authentication, string host, int port, NetworkCredential credentials)
		{
			type = proxyType;
			this.host = host;
			this.port = port;
			this.credentials = credentials;
		}

		internal IProxyClient ToClient()
		{
			switch (type)
			{
				case ProxyType.Socks4: return credentials == null ? new Socks4Client(host, port) : new Socks4Client(host, port, credentials);
				case ProxyType.Socks4a: return credentials == null ? new Socks4aClient(host, port) : new Socks4aClient(host, port, credentials);
				case ProxyType.Socks5: return credentials == null ? new Socks5Client(host, port) : new Socks5Client(host, port, credentials);
				case ProxyType.HttpConnect: return credentials == null ? new HttpProxyClient(host, port) : new HttpProxyClient(host, port, credentials);
				default: return null;
			}
		}
	}

	public class SmtpException : Exception
	{
		public SmtpException(string message, SmtpExceptionStatus status, Exception inner) : base(message, inner)
		{
			Status = status;
		}

		public SmtpExceptionStatus Status { get; }
	}

	public class Smtp
	{
		private static readonly SecureSocketOptions[] Security = { SecureSocketOptions.None, SecureSocketOptions.SslOnConnect, SecureSocketOptions.StartTls };
		private static readonly string[] Mechanisms = { null, "PLAIN", "LOGIN", "CRAM-MD5", "DIGEST-MD5", "NTLM" };

		private class Client : SmtpClient
		{
			public DeliveryStatusNotificationConditions Notify;

			protected override DeliveryStatusNotification? GetDeliveryStatusNotifications(MimeMessage message, MailboxAddress mailbox)
			{
				return Notify == DeliveryStatusNotificationConditions.None ? (DeliveryStatusNotification?)null : (DeliveryStatusNotification)Notify;
			}
		}

		private readonly Client client = new Client();

		public Proxy Proxy { get; set; }
		public SmtpExtensions EnabledExtensions { get; set; } = SmtpExtensions.Pipelining | SmtpExtensions.Chunking;
		public DeliveryStatusNotificationConditions DeliveryStatusNotificationConditions { get; set; }
		public DeliveryStatusNotificationOriginalMessageMethod DeliveryStatusNotificationOriginalMessageMethod { get; set; }

		public void Connect(string serverName, int serverPort, TlsParameters parameters, SmtpSecurity security)
		{
			TlsCertificateAcceptance answer = TlsCertificateAcceptance.Accept;
			ICertificateVerifier verifier = parameters == null ? null : parameters.CertificateVerifier;
			client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
			{
				if (verifier == null)
					return errors == SslPolicyErrors.None;
				// The verifier always gets a null TlsSocket here, where Rebex passes the socket of
				// the connection being checked.
				answer = verifier.Verify(null, serverName, CertificateChain.From(certificate, chain));
				return answer == TlsCertificateAcceptance.Accept;
			};

			// The handler is asked once, before connecting and with an empty issuer list, whereas
			// Rebex asks it during the handshake when the server requests a client certificate.
			CertificateChain own = parameters == null || parameters.CertificateRequestHandler == null ? null
				: parameters.CertificateRequestHandler.Request(null, new DistinguishedName[0]);
			client.ClientCertificates = own == null ? null : new X509CertificateCollection(own.ToArray());
			client.ProxyClient = Proxy == null ? null : Proxy.ToClient();

			Run(() => client.Connect(serverName, serverPort, Security[(int)security]),
				() => answer == TlsCertificateAcceptance.Accept ? null : "The server certificate was not accepted: " + answer);
		}

		public void Login(string userName, string password, SmtpAuthentication method)
		{
			Run(() =>
			{
				if (method == SmtpAuthentication.Auto)
					client.Authenticate(userName, password);
				else
					client.Authenticate(SaslMechanism.Create(Mechanisms[(int)method], new NetworkCredential(userName, password)));
			});
		}

		public void Send(MailMessage message)
		{
			client.Notify = DeliveryStatusNotificationConditions;
			client.DeliveryStatusNotificationType = DeliveryStatusNotificationOriginalMessageMethod == DeliveryStatusNotificationOriginalMessageMethod.HeadersAndContent
				? DeliveryStatusNotificationType.Full : DeliveryStatusNotificationType.Unspecified;
			Run(() =>
			{
				if ((EnabledExtensions & SmtpExtensions.Pipelining) == 0)
					client.Capabilities &= ~SmtpCapabilities.Pipelining;
				if ((EnabledExtensions & SmtpExtensions.Chunking) == 0)
					client.Capabilities &= ~(SmtpCapabilities.Chunking | SmtpCapabilities.BinaryMime);
				client.Send(message.ToMimeMessage());
			});
		}

		public void Disconnect()
		{
			if (client.IsConnected)
				client.Disconnect(true);
		}

		private static void Run(Action action, Func<string> reason = null)
		{
			try
			{
				action();
			}
			catch (Exception exception)
			{
				bool protocol = exception is SmtpCommandException || exception is SmtpProtocolException;
				string message = reason == null ? null : reason();
				throw new SmtpException(message ?? exception.Message,
					protocol ? SmtpExceptionStatus.ProtocolError : SmtpExceptionStatus.ConnectFailure, exception);
			}
		}
	}
}

namespace Rebex.Mime.Headers
{
	public class MailAddress
	{
		public MailAddress(string address, string displayName)
		{
			Address = address;
			DisplayName = displayName;
		}

		public string Address { get; }
		public string DisplayName { get; }
	}

	/// <summary>Addresses; a string holding several, separated by ';' or ',', converts to one collection.</summary>
	public class MailAddressCollection : List<MailAddress>
	{
		public static implicit operator MailAddressCollection(MailAddress address)
		{
			var addresses = new MailAddressCollection();
			if (address != null)
				addresses.Add(address);
			return addresses;
		}

		public static implicit operator MailAddressCollection(string text)
		{
			var addresses = new MailAddressCollection();
			foreach (string part in (text ?? string.Empty).Split(';', ','))
			{
				if (part.Trim().Length == 0)
					continue;
				MailboxAddress mailbox = MailboxAddress.Parse(part.Trim());
				addresses.Add(new MailAddress(mailbox.Address, mailbox.Name));
			}
			return addresses;
		}

		internal IEnumerable<InternetAddress> ToMimeAddresses()
		{
			return this.Select(a => (InternetAddress)new MailboxAddress(a.DisplayName, a.Address));
		}
	}

	public class MimeHeaderCollection : List<Header>
	{
		/// <summary>Adds a header; a null value adds none.</summary>
		public void Add(string name, string value)
		{
			if (value != null)
				Add(new Header(name, value));
		}
	}
}

namespace Rebex.Mail
{
	public enum MailPriority { Low = 0, Normal = 1, High = 2 }

	public class Attachment
	{
		public Attachment(string path)
		{
			Path = path;
		}

		public string Path { get; }
	}

	public class MailMessage
	{
		public MailAddressCollection From { get; set; }
		public MailAddressCollection To { get; set; }
		public MailAddressCollection ReplyTo { get; set; }
		public MailAddressCollection CC { get; set; }
		public MailAddressCollection Bcc { get; set; }
		public string Subject { get; set; }
		public string BodyText { get; set; }
		public string BodyHtml { get; set; }
		public MailPriority Priority { get; set; } = MailPriority.Normal;
		public MimeHeaderCollection Headers { get; } = new MimeHeaderCollection();
		public List<Attachment> Attachments { get; } = new List<Attachment>();

		internal MimeMessage ToMimeMessage()
		{
			var message = new MimeMessage();
			AddTo(message.From, From);
			AddTo(message.To, To);
			AddTo(message.ReplyTo, ReplyTo);
			AddTo(message.Cc, CC);
			AddTo(message.Bcc, Bcc);
			message.Subject = Subject ?? string.Empty;
			message.Importance = (MessageImportance)Priority;
			foreach (Header header in Headers)
				message.Headers.Add(header);

			var body = new BodyBuilder { TextBody = BodyText, HtmlBody = BodyHtml };
			foreach (Attachment attachment in Attachments)
				body.Attachments.Add(attachment.Path);
			message.Body = body.ToMessageBody();
			return message;
		}

		private static void AddTo(InternetAddressList list, MailAddressCollection addresses)
		{
			if (addresses != null)
				list.AddRange(addresses.ToMimeAddresses());
		}
	}
}

namespace Rebex.Security.Certificates
{
	public enum ValidationOptions { None = 0 }

	[Flags]
	public enum ValidationStatus
	{
		TimeNotValid = 1, Revoked = 2, RootNotTrusted = 4, IncompleteChain = 8, UnknownCA = 16, CnNotMatch = 32, UnknownError = 64
	}

	/// <summary>A distinguished name of a certificate issuer.</summary>
	public class DistinguishedName { }

	public class Certificate : X509Certificate2
	{
		private Certificate(string path, string password) : base(path, password, X509KeyStorageFlags.Exportable) { }

		public static Certificate LoadPfx(string path, string password)
		{
			return new Certificate(path, password);
		}
	}

	public class ValidationResult
	{
		internal ValidationResult(ValidationStatus status)
		{
			Status = status;
		}

		public ValidationStatus Status { get; }
		public bool Valid { get { return Status == 0; } }
	}

	/// <summary>A certificate (first) followed by the issuers that vouch for it.</summary>
	public class CertificateChain : List<X509Certificate2>
	{
		public static CertificateChain BuildFrom(Certificate certificate)
		{
			return From(certificate, null);
		}

		internal static CertificateChain From(X509Certificate certificate, X509Chain built)
		{
			var leaf = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
			var chain = new CertificateChain { leaf };
			if (built == null)
			{
				built = new X509Chain();
				built.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				built.Build(leaf);
			}
			chain.AddRange(built.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate).Where(c => c.Thumbprint != leaf.Thumbprint));
			return chain;
		}

		public ValidationResult Validate(string commonName, ValidationOptions options)
		{
			ValidationStatus status = 0;
			using (var chain = new X509Chain())
			{
				// Revocation is never checked and options is ignored here, so Revoked is not
				// reported, while Rebex's ValidationOptions choose which checks are made.
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				chain.ChainPolicy.ExtraStore.AddRange(this.Skip(1).ToArray());
				chain.Build(this[0]);
				foreach (X509ChainStatus element in chain.ChainStatus)
				{
					switch (element.Status)
					{
						case X509ChainStatusFlags.NoError: break;
						case X509ChainStatusFlags.NotTimeValid: status |= ValidationStatus.TimeNotValid; break;
						case X509ChainStatusFlags.Revoked: status |= ValidationStatus.Revoked; break;
						case X509ChainStatusFlags.UntrustedRoot: status |= ValidationStatus.RootNotTrusted; break;
						case X509ChainStatusFlags.PartialChain: status |= ValidationStatus.IncompleteChain; break;
						default: status |= ValidationStatus.UnknownError; break;
					}
				}
			}

			if (!string.Equals(this[0].GetNameInfo(X509NameType.DnsName, false), commonName, StringComparison.OrdinalIgnoreCase))
				status |= ValidationStatus.CnNotMatch;
			return new ValidationResult(status);
		}
	}
}
