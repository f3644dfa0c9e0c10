// Stand-in for the EWS Managed API (not served here): only the members that the library calls.
// It speaks SOAP and POX autodiscover over HttpWebRequest, so ServicePointManager's certificate callback decides about TLS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace Microsoft.Exchange.WebServices.Data
{
	public enum ExchangeVersion { Exchange2007_SP1 = 0, Exchange2010 = 1, Exchange2010_SP1 = 2, Exchange2010_SP2 = 3, Exchange2013 = 4 }
	public enum ConnectingIdType { SmtpAddress = 0 }
	public enum BodyType { HTML = 0, Text = 1 }
	public enum Importance { Low = 0, Normal = 1, High = 2 }
	public enum Sensitivity { Normal = 0, Personal = 1, Private = 2, Confidential = 3 }
	public enum DefaultExtendedPropertySet { InternetHeaders = 0 }
	public enum MapiPropertyType { String = 0 }
	public enum WellKnownFolderName { Root = 0 }

	public class WebCredentials
	{
		public WebCredentials(string username, string password) : this(username, password, null) { }

		public WebCredentials(string username, string password, string domain)
		{
			Credentials = new NetworkCredential(username, password, domain);
		}

		internal NetworkCredential Credentials { get; }
	}

	public class ImpersonatedUserId
	{
		public ImpersonatedUserId(ConnectingIdType idType, string id)
		{
			IdType = idType;
			Id = id;
		}

		internal ConnectingIdType IdType { get; }
		internal string Id { get; }
	}

	public class ExchangeServerInfo
	{
		public int MajorVersion { get; internal set; }
		public int MinorVersion { get; internal set; }
	}

	public class ExchangeService
	{
		internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		internal static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
		internal static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
		private static readonly XNamespace Pox = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
		private readonly ExchangeVersion version;

		public ExchangeService() : this(ExchangeVersion.Exchange2013) { }

		public ExchangeService(ExchangeVersion requestedServerVersion)
		{
			version = requestedServerVersion;
		}

		public Uri Url { get; set; }
		public WebCredentials Credentials { get; set; }
		public bool UseDefaultCredentials { get; set; }
		public ImpersonatedUserId ImpersonatedUserId { get; set; }
		public string UserAgent { get; set; }
		public IWebProxy WebProxy { get; set; }
		public ExchangeServerInfo ServerInfo { get; private set; }

		/// <summary>
		/// Asks https://{domain} and then https://autodiscover.{domain} for the EWS URL of the address; a redirect is followed
		/// only where <paramref name="validateRedirectionUrl"/> accepts its URL.
		/// </summary>
		public void AutodiscoverUrl(string emailAddress, Func<string, bool> validateRedirectionUrl)
		{
			string domain = emailAddress.Substring(emailAddress.IndexOf('@') + 1);
			var request = new XElement(Pox + "Autodiscover", new XElement(Pox + "Request",
				new XElement(Pox + "EMailAddress", emailAddress),
				new XElement(Pox + "AcceptableResponseSchema", "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a")));
			// This stub tries only these two HTTPS locations, while the EWS Managed API also tries
			// further ones, such as an HTTP redirect from the autodiscover host and a DNS SRV
			// record.
			foreach (string candidate in new[] { "https://" + domain, "https://autodiscover." + domain })
			{
				string url = candidate + "/autodiscover/autodiscover.xml";
				for (int hop = 0; url != null && hop < 10; hop++)
				{
					try
					{
						using (HttpWebResponse response = Post(url, request))
						{
							url = null;
							if ((int)response.StatusCode / 100 == 3)
							{
								string location = response.Headers["Location"];
								url = validateRedirectionUrl(location) ? location : null;
								continue;
							}
							XElement ewsUrl = XDocument.Load(response.GetResponseStream()).Descendants().FirstOrDefault(e => e.Name.LocalName == "EwsUrl");
							if (ewsUrl != null)
							{
								Url = new Uri(ewsUrl.Value);
								return;
							}
						}
					}
					catch (WebException)
					{
						url = null;
					}
				}
			}

			throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
		}

		/// <summary>Posts one EWS operation and returns the SOAP response; an HTTP error or a response that is not Success throws.</summary>
		internal XDocument Call(XElement operation)
		{
			var header = new XElement(Soap + "Header", new XElement(T + "RequestServerVersion", new XAttribute("Version", version)));
			if (ImpersonatedUserId != null)
				header.Add(new XElement(T + "ExchangeImpersonation", new XElement(T + "ConnectingSID", new XElement(T + ImpersonatedUserId.IdType.ToString(), ImpersonatedUserId.Id))));
			var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "t", T), new XAttribute(XNamespace.Xmlns + "m", M),
				header, new XElement(Soap + "Body", operation));

			XDocument answer;
			try
			{
				using (HttpWebResponse response = Post(Url.ToString(), envelope))
					answer = XDocument.Load(response.GetResponseStream());
			}
			catch (WebException exception) when (exception.Response != null)
			{
				// An HTTP error becomes InvalidOperationException here, and a WebException with no
				// response passes through unchanged, where the EWS Managed API throws
				// ServiceRequestException.
				using (var reader = new StreamReader(exception.Response.GetResponseStream()))
					throw new InvalidOperationException("The request failed: " + exception.Message + " " + reader.ReadToEnd(), exception);
			}

			XElement info = answer.Descendants().FirstOrDefault(e => e.Name.LocalName == "ServerVersionInfo");
			if (info != null)
				ServerInfo = new ExchangeServerInfo { MajorVersion = (int)info.Attribute("MajorVersion"), MinorVersion = (int)info.Attribute("MinorVersion") };
			XElement failed = answer.Descendants().FirstOrDefault(e => e.Attribute("ResponseClass") != null && (string)e.Attribute("ResponseClass") != "Success");
			// A ResponseClass other than Success throws InvalidOperationException in this stub,
			// where the EWS Managed API throws ServiceResponseException, which also carries the
			// response code.
			if (failed != null)
				throw new InvalidOperationException(string.Concat(failed.Descendants().Where(e => e.Name.LocalName == "MessageText").Select(e => e.Value)));
			return answer;
		}

		private HttpWebResponse Post(string url, XElement body)
		{
			HttpWebRequest request = WebRequest.CreateHttp(url);
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			request.AllowAutoRedirect = false;
			if (UserAgent != null)
				request.UserAgent = UserAgent;
			request.Credentials = UseDefaultCredentials ? CredentialCache.DefaultCredentials : Credentials == null ? null : Credentials.Credentials;
			if (WebProxy != null)
				request.Proxy = WebProxy;
			byte[] data = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
			using (Stream stream = request.GetRequestStream())
				stream.Write(data, 0, data.Length);
			return (HttpWebResponse)request.GetResponse();
		}
	}

	public class MessageBody
	{
		public MessageBody(BodyType bodyType, string text)
		{
			BodyType = bodyType;
			Text = text;
		}

		public BodyType BodyType { get; }
		public string Text { get; }
	}

	public class ExtendedPropertyDefinition
	{
		public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType type)
		{
			Uri = new XElement(ExchangeService.T + "ExtendedFieldURI", new XAttribute("DistinguishedPropertySetId", propertySet),
				new XAttribute("PropertyName", name), new XAttribute("PropertyType", type));
		}

		internal XElement Uri { get; }
	}

	public class AttachmentCollection : List<string>
	{
		/// <summary>
		/// Returns nothing here, whereas the EWS Managed API's AddFileAttachment returns the
		/// FileAttachment it adds.
		/// </summary>
		public void AddFileAttachment(string fileName)
		{
			Add(fileName);
		}
	}

	public class EmailMessage
	{
		private readonly ExchangeService service;
		private readonly List<XElement> properties = new List<XElement>();

		public EmailMessage(ExchangeService service)
		{
			this.service = service;
		}

		public string Subject { get; set; }
		public string From { get; set; }
		public List<string> ToRecipients { get; } = new List<string>();
		public List<string> CcRecipients { get; } = new List<string>();
		public List<string> BccRecipients { get; } = new List<string>();
		public List<string> ReplyTo { get; } = new List<string>();
		public MessageBody Body { get; set; }
		public AttachmentCollection Attachments { get; } = new AttachmentCollection();
		public Importance Importance { get; set; } = Importance.Normal;
		public Sensitivity Sensitivity { get; set; }
		public bool IsDeliveryReceiptRequested { get; set; }
		public bool IsReadReceiptRequested { get; set; }

		public void SetExtendedProperty(ExtendedPropertyDefinition definition, object value)
		{
			properties.Add(new XElement(ExchangeService.T + "ExtendedProperty", definition.Uri, new XElement(ExchangeService.T + "Value", value)));
		}

		/// <summary>Sends the message with CreateItem and keeps a copy in Sent Items.</summary>
		public void SendAndSaveCopy()
		{
			XNamespace t = ExchangeService.T, m = ExchangeService.M;
			var message = new XElement(t + "Message",
				new XElement(t + "Subject", Subject),
				new XElement(t + "Sensitivity", Sensitivity),
				Body == null ? null : new XElement(t + "Body", new XAttribute("BodyType", Body.BodyType), Body.Text),
				Attachments.Count == 0 ? null : new XElement(t + "Attachments", Attachments.Select(path => new XElement(t + "FileAttachment",
					new XElement(t + "Name", Path.GetFileName(path)), new XElement(t + "Content", Convert.ToBase64String(File.ReadAllBytes(path)))))),
				new XElement(t + "Importance", Importance),
				properties,
				Mailboxes("ToRecipients", ToRecipients),
				Mailboxes("CcRecipients", CcRecipients),
				Mailboxes("BccRecipients", BccRecipients),
				new XElement(t + "IsReadReceiptRequested", IsReadReceiptRequested),
				new XElement(t + "IsDeliveryReceiptRequested", IsDeliveryReceiptRequested),
				Mailboxes("From", From == null ? new string[0] : new[] { From }),
				Mailboxes("ReplyTo", ReplyTo));
			service.Call(new XElement(m + "CreateItem", new XAttribute("MessageDisposition", "SendAndSaveCopy"),
				new XElement(m + "SavedItemFolderId", new XElement(t + "DistinguishedFolderId", new XAttribute("Id", "sentitems"))),
				new XElement(m + "Items", message)));
		}

		private static XElement Mailboxes(string name, IEnumerable<string> addresses)
		{
			XNamespace t = ExchangeService.T;
			return addresses.Any() ? new XElement(t + name, addresses.Select(a => new XElement(t + "Mailbox", new XElement(t + "EmailAddress", a)))) : null;
		}
	}

	public class Folder
	{
		private Folder() { }

		/// <summary>Gets the well-known folder with GetFolder; the answer sets the service's ServerInfo.</summary>
		public static Folder Bind(ExchangeService service, WellKnownFolderName name)
		{
			XNamespace t = ExchangeService.T, m = ExchangeService.M;
			service.Call(new XElement(m + "GetFolder", new XElement(m + "FolderShape", new XElement(t + "BaseShape", "IdOnly")),
				new XElement(m + "FolderIds", new XElement(t + "DistinguishedFolderId", new XAttribute("Id", name.ToString().ToLowerInvariant())))));
			// The Folder returned by this stub holds none of the bound folder's properties, unlike
			// the EWS Managed API's Folder.
			return new Folder();
		}
	}
}

namespace Microsoft.Exchange.WebServices.Autodiscover
{
	public class AutodiscoverLocalException : Exception
	{
		public AutodiscoverLocalException(string message) : base(message) { }
	}
}
