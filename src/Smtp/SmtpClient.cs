/*
 * Sends messages described by a MessageConstruct over a Rebex Smtp session configured from an
 * EmailServerConstruct. Connect builds TLS parameters (server certificate checks through Verifier,
 * optional client certificate), an optional proxy and extension settings, then connects and logs
 * in when both credentials are present. Send maps the construct's address strings, body,
 * attachments, receipts, priority, sensitivity and custom headers onto a MailMessage and sends it
 * on that same session, so Connect must have succeeded first. SetupClient replaces both the
 * session and the settings.
 */
using System;
using BelveNex.Constructs.v10;
using BelveNex.Notifications.Core;
using BelveNex.Utilities.v10;
using Rebex.Mail;
using Rebex.Mime.Headers;
using Rebex.Net;
using System.Runtime.InteropServices;
using MailAddress = Rebex.Mime.Headers.MailAddress;
using MailAddressCollection = Rebex.Mime.Headers.MailAddressCollection;
using SmtpClientAuth = Rebex.Net.Smtp;

namespace BelveNex.Notifications.Smtp
{
	[ComVisible(true), Guid("A2B2ABB7-2AB4-4832-9411-2DB7B7AEBFFD"), ClassInterface(ClassInterfaceType.AutoDual)]
	public class SmtpClient : IEmail
	{
		/// <summary>
		/// The session shared by Connect, Send and Disconnect.
		/// </summary>
		private SmtpClientAuth SmtpServer { get; set; }

		private EmailServerConstruct Server { get; set; }

		public SmtpClient(EmailServerConstruct serverConstruct)
		{
			SmtpServer = new SmtpClientAuth();
			Server = serverConstruct;
		}

		/// <summary>
		/// Creates a fresh session; a session opened earlier is not closed here.
		/// </summary>
		public void SetupClient(EmailServerConstruct serverConstruct)
		{
			SmtpServer = new SmtpClientAuth();
			Server = serverConstruct;
		}

		/// <summary>
		/// Connect to Email Server.
		/// </summary>
		public void Connect()
		{
			bool isAuthenticationEnabled = false;

			try
			{	
				// Set before any step that can throw, so the catch block's disconnect branches
				// cover failures from every later step.
				isAuthenticationEnabled = true;
				// Security is matched to SmtpSecurity by its name, with Unsecure passed as the
				// default.
				var securityType = StringUtilities.StringToEnum(Server.Security.ToString(), SmtpSecurity.Unsecure);
				////To resolve issue-3722.
				// Set Client account-specific settings for TLS
				var tlsParameters = new TlsParameters
				{
					Version = TlsVersion.Any,
					AllowedSuites = TlsCipherSuite.All
				};

				// The certificate verifier and the client-certificate handler are configured only
				// for secured connections.
				if (securityType != SmtpSecurity.Unsecure)
				{
					// With IgnoreServerCertificate true, Verifier accepts any server certificate.
					tlsParameters.CertificateVerifier = new Verifier(Server.IgnoreServerCertificate);
					if (!string.IsNullOrEmpty(Server.Certificate))
					{
						tlsParameters.CertificateRequestHandler = new CustomRequestHandler(Server.Certificate, Server.Passphrase);
					}
					else
					{
						tlsParameters.CertificateRequestHandler = CertificateRequestHandler.NoCertificate;
					}
				}

				// A proxy is used only when its type is not None and ProxyServer is non-empty;
				// Basic proxy authentication needs both a username and a password.
				var proxyType = StringUtilities.StringToEnum(Server.ProxyType.ToString(), ProxyType.None);
				if (proxyType != ProxyType.None)
				{
					if (!string.IsNullOrEmpty(Server.ProxyServer))
					{
						if (!string.IsNullOrEmpty(Server.ProxyUsername) && !string.IsNullOrEmpty(Server.ProxyPassword))
						{
							SmtpServer.Proxy = new Proxy(proxyType, ProxyAuthentication.Basic, Server.ProxyServer, Server.ProxyPort, new System.Net.NetworkCredential(Server.ProxyUsername, Server.ProxyPassword));
						}
						else
						{
							SmtpServer.Proxy = new Proxy(proxyType, Server.ProxyServer, Server.ProxyPort);
						}
					}
				}

				if (Server.DisableChunkingandPipelining)
				{
					// Clears only these two flags and keeps the other enabled extensions.
					SmtpServer.EnabledExtensions &= ~(SmtpExtensions.Chunking | SmtpExtensions.Pipelining);
				}

				// Runs after the proxy and extension settings so the connection uses them.
				SmtpServer.Connect(Server.Server, Server.Port, tlsParameters, securityType);

				// If either the username or the password is empty, no login is attempted.
				if (!string.IsNullOrEmpty(Server.UserName) && !string.IsNullOrEmpty(Server.Password))
				{
					var authenticationType = StringUtilities.StringToEnum(Server.AuthenticationType, SmtpAuthentication.Auto);

					// Log on
					SmtpServer.Login(Server.UserName, Server.Password, authenticationType);
				}
			}
			catch (Exception exception)
			{
				// A Pending SmtpException is swallowed after disconnecting, so Connect returns
				// normally; any other exception is rethrown after disconnecting.
				var smtpException = exception as SmtpException;
				if (smtpException != null && smtpException.Status == SmtpExceptionStatus.Pending)
				{
					SmtpServer.Disconnect();
				}
				else
				{
					if (isAuthenticationEnabled)
					{
						SmtpServer.Disconnect();
					}

					throw exception;
				}
			}
		}

		/// <summary>
		/// Send an Email message.
		/// </summary>
		public void Send(MessageConstruct msgConstruct)
		{
			// For each address field, a value without "@" such as "postmaster" becomes a
			// MailAddress with that string as both display name and address; other values,
			// including empty ones, are assigned as strings.
			var message = new MailMessage();

			if (!string.IsNullOrEmpty(msgConstruct.From)
			    && !msgConstruct.From.Contains("@"))
				message.From = new MailAddress(msgConstruct.From, msgConstruct.From);
			else
				message.From = msgConstruct.From;

			if (!string.IsNullOrEmpty(msgConstruct.To)
			    && !msgConstruct.To.Contains("@"))
				message.To = new MailAddress(msgConstruct.To, msgConstruct.To);
			else
				message.To = msgConstruct.To;

			if (!string.IsNullOrEmpty(msgConstruct.ReplyTo)
			    && !msgConstruct.ReplyTo.Contains("@"))
				message.ReplyTo = new MailAddress(msgConstruct.ReplyTo, msgConstruct.ReplyTo);
			else
				message.ReplyTo = msgConstruct.ReplyTo;

			if (!string.IsNullOrEmpty(msgConstruct.Cc)
			    && !msgConstruct.Cc.Contains("@"))
				message.CC = new MailAddress(msgConstruct.Cc, msgConstruct.Cc);
			else
				message.CC = msgConstruct.Cc;

			if (!string.IsNullOrEmpty(msgConstruct.Bcc)
			    && !msgConstruct.Bcc.Contains("@"))
				message.Bcc = new MailAddress(msgConstruct.Bcc, msgConstruct.Bcc);
			else
				message.Bcc = msgConstruct.Bcc;

			message.Subject = msgConstruct.Subject;
			message.Headers.Add("X-Mailer", msgConstruct.XMailer);

			var content = msgConstruct.Body;
			// When IsBodyFile is set, Body holds a file path, and its contents are read with
			// control characters filtered out.
			if (msgConstruct.IsBodyFile)
			{
				content = Utilities.GetFileContents(msgConstruct.Body);
			}

			if (msgConstruct.IsHtml)
				message.BodyHtml = content;
			else
				message.BodyText = content;

			if (!string.IsNullOrEmpty(msgConstruct.Attachments))
			{
				// Entries are separated by semicolons; each one is resolved against the current
				// directory and its file-name part is used as a search pattern, so "logs\*.txt"
				// attaches every match and a pattern with no match attaches nothing.
				var fileNames = msgConstruct.Attachments.Split(';');
				foreach (var fileName in fileNames)
				{
					var files = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(System.IO.Path.Combine(Environment.CurrentDirectory, fileName)),
																 System.IO.Path.GetFileName(fileName));

					foreach (var path in files)
					{
						message.Attachments.Add(new Attachment(path));
					}
				}
			}

			if (msgConstruct.IsReadReceiptRequested)
			{
				// Read receipts are requested to the From address.
				message.Headers.Add("Disposition-Notification-To", msgConstruct.From);
			}

			if (msgConstruct.IsDeliveryReceiptRequested)
			{
				// Delivery notification settings go on the session, not the message, so they stay
				// in effect for later sends through this client.
				SmtpServer.DeliveryStatusNotificationConditions = DeliveryStatusNotificationConditions.Delay |
																  DeliveryStatusNotificationConditions.Failure |
																  DeliveryStatusNotificationConditions.Success;
				SmtpServer.DeliveryStatusNotificationOriginalMessageMethod = DeliveryStatusNotificationOriginalMessageMethod.HeadersAndContent;
			}

			message.Priority = StringUtilities.StringToEnum(msgConstruct.Importance, MailPriority.Normal);
			if (!string.IsNullOrEmpty(msgConstruct.Sensitivity))
			{
				// "Confidential" in any letter case is written as Company-Confidential; other
				// values are copied unchanged.
				if (msgConstruct.Sensitivity.Equals("Confidential", StringComparison.OrdinalIgnoreCase))
					message.Headers.Add("Sensitivity", "Company-Confidential");
				else
					message.Headers.Add("Sensitivity", msgConstruct.Sensitivity);
			}

			if (!string.IsNullOrEmpty(msgConstruct.CustomHeaders))
			{
				// The list alternates name and value, and index advances twice per pass: "A;1;B"
				// adds A with value 1 and B with an empty value.
				var headers = msgConstruct.CustomHeaders.Split(';');
				for (int index = 0; index < headers.Length; index++)
				{
					var key = headers[index];
					var value = string.Empty;
					index++;
					if (index != headers.Length) value = headers[index];
					message.Headers.Add(key, value);
				}
			}

			SmtpServer.Send(message);
		}

		/// <summary>
		/// Disconnect from Email Server.
		/// </summary>
		public void Disconnect()
		{
			if (SmtpServer != null) SmtpServer.Disconnect();
		}
	}
}
