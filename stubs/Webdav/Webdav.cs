// Stand-in for Independentsoft's Exchange WebDAV library (not served here): only the members that the library calls.
// It composes the message with MimeKit, PUTs it into the mailbox's Drafts folder and MOVEs it to the submission URI.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Independentsoft.Webdav.Exchange.ContentClass;
using MimeKit;

namespace Independentsoft.Webdav.Exchange
{
	public enum Importance { Low = 0, Normal = 1, High = 2 }
	public enum Sensitivity { Normal = 0, Personal = 1, Private = 2, Confidential = 3 }

	public class WebdavSession
	{
		public WebdavSession(ICredentials credentials)
		{
			Credentials = credentials;
		}

		public ICredentials Credentials { get; }
		public IWebProxy Proxy { get; set; }
		public string UserMailbox { get; set; }
		internal CookieContainer Cookies { get; } = new CookieContainer();

		internal HttpWebResponse Request(string method, string url, string contentType, byte[] body, string destination = null)
		{
			HttpWebRequest request = WebRequest.CreateHttp(url);
			request.Method = method;
			request.Credentials = Credentials;
			request.CookieContainer = Cookies;
			request.AllowAutoRedirect = false;
			if (Proxy != null)
				request.Proxy = Proxy;
			if (destination != null)
				request.Headers["Destination"] = destination;
			if (body != null)
			{
				request.ContentType = contentType;
				using (Stream stream = request.GetRequestStream())
					stream.Write(body, 0, body.Length);
			}

			try
			{
				return (HttpWebResponse)request.GetResponse();
			}
			catch (WebException exception) when (exception.Response != null)
			{
				throw new WebException(method + " " + url + " failed: " + (int)((HttpWebResponse)exception.Response).StatusCode + " "
					+ ((HttpWebResponse)exception.Response).StatusDescription, exception);
			}
		}
	}

	public class Property
	{
		public Property(string name, string namespaceName, string value)
		{
			Name = name;
			Namespace = namespaceName;
			Value = value;
		}

		public string Name { get; }
		public string Namespace { get; }
		public string Value { get; }
	}

	public class Resource
	{
		private readonly WebdavSession session;

		public Resource(WebdavSession session)
		{
			this.session = session;
		}

		/// <summary>Logs on through the server's logon form and keeps the session cookies it answers with.</summary>
		public void PerformFormsBasedAuthentication(string url)
		{
			var uri = new Uri(url);
			NetworkCredential credential = session.Credentials.GetCredential(uri, "Basic");
			string user = string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;
			string form = "destination=" + Uri.EscapeDataString(url) + "&username=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(credential.Password);
			string logon = uri.GetLeftPart(UriPartial.Authority) + "/exchweb/bin/auth/owaauth.dll";
			session.Request("POST", logon, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(form)).Close();
			if (session.Cookies.GetCookies(uri).Count == 0)
				throw new WebException("Forms-based logon at " + logon + " returned no session cookie.");
		}

		public void SendMessage(Message message)
		{
			SendMessage(message, new Property[0]);
		}

		/// <summary>Saves the message in Drafts and moves it to the submission URI; each mail header property becomes a header.</summary>
		public void SendMessage(Message message, Property[] properties)
		{
			MimeMessage mime = message.ToMimeMessage();
			foreach (Property property in properties.Where(p => p.Namespace == "urn:schemas:mailheader:"))
				mime.Headers.Add(property.Name, property.Value);

			string draft = session.UserMailbox + "/Drafts/" + Guid.NewGuid().ToString("N") + ".eml";
			using (var stream = new MemoryStream())
			{
				mime.WriteTo(stream);
				session.Request("PUT", draft, "message/rfc822", stream.ToArray()).Close();
			}
			session.Request("MOVE", draft, null, null, session.UserMailbox + "/##DavMailSubmissionURI##/").Close();
		}
	}
}

namespace Independentsoft.Webdav.Exchange.ContentClass
{
	public class Message
	{
		private static readonly string[] SensitivityHeader = { null, "Personal", "Private", "Company-Confidential" };

		public string Subject { get; set; }
		public string From { get; set; }
		public string To { get; set; }
		public string Cc { get; set; }
		public string Bcc { get; set; }
		public string ReplyTo { get; set; }
		public string XMailer { get; set; }
		public string Body { get; set; }
		public string HtmlBody { get; set; }
		public string[] Attachment { get; set; }
		public bool RequestDeliveryReport { get; set; }
		public bool ReadReceipt { get; set; }
		public Importance Importance { get; set; } = Importance.Normal;
		public Sensitivity Sensitivity { get; set; }

		internal MimeMessage ToMimeMessage()
		{
			var mime = new MimeMessage { Subject = Subject ?? string.Empty, Importance = (MessageImportance)Importance };
			AddTo(mime.From, From);
			AddTo(mime.To, To);
			AddTo(mime.Cc, Cc);
			AddTo(mime.Bcc, Bcc);
			AddTo(mime.ReplyTo, ReplyTo);
			if (XMailer != null)
				mime.Headers.Add("X-Mailer", XMailer);
			if (SensitivityHeader[(int)Sensitivity] != null)
				mime.Headers.Add("Sensitivity", SensitivityHeader[(int)Sensitivity]);
			if (ReadReceipt && From != null)
				mime.Headers.Add("Disposition-Notification-To", From);
			if (RequestDeliveryReport && From != null)
				mime.Headers.Add("Return-Receipt-To", From);

			var body = new BodyBuilder { TextBody = Body, HtmlBody = HtmlBody };
			foreach (string path in Attachment ?? new string[0])
				body.Attachments.Add(path);
			mime.Body = body.ToMessageBody();
			return mime;
		}

		private static void AddTo(InternetAddressList list, string addresses)
		{
			foreach (string address in (addresses ?? string.Empty).Split(';', ','))
			{
				if (address.Trim().Length > 0)
					list.Add(MailboxAddress.Parse(address.Trim()));
			}
		}
	}
}
