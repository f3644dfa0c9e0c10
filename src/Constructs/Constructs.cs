/*
 * Holds the plain data that examples/Send deserializes with XmlSerializer. A
 * ConfigurationConstruct pairs a notification type with one EmailServerConstruct of server, login,
 * proxy and certificate settings. A MessageConstruct carries the addresses, body and options of
 * one message. Every class member is a public read-write property, which XmlSerializer needs in
 * order to fill it, and the enums give the notification type and the send protocol.
 */
namespace BelveNex.Constructs.v10
{
	public enum NotificationType
	{
		Email = 0
	}

	public enum SendEmailProtocol
	{
		Smtp = 0,
		Webdav = 1,
		Ews = 2
	}

	public class ConfigurationConstruct
	{
		public NotificationType NotificationType { get; set; }
		public EmailServerConstruct EmailServer { get; set; }
	}

	public class EmailServerConstruct
	{
		/// <summary>
		/// An element missing from the XML leaves the default, so EmailProtocol is Smtp (0) unless
		/// one is given. By default XmlSerializer reads and writes enum members by name, such as
		/// Ews, not by number.
		/// </summary>
		public SendEmailProtocol EmailProtocol { get; set; }
		public string Url { get; set; }
		public string Protocol { get; set; }
		public string Server { get; set; }
		public int Port { get; set; }
		public string EmailAddress { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string DomainName { get; set; }
		public string AuthenticationType { get; set; }
		public bool IgnoreServerCertificate { get; set; }
		public bool Impersonate { get; set; }
		public int Version { get; set; }
		public bool UseAutoDiscovery { get; set; }
		public string UserAgent { get; set; }
		public string ProxyServer { get; set; }
		public int ProxyPort { get; set; }
		public string ProxyUsername { get; set; }
		public string ProxyPassword { get; set; }
		public int Security { get; set; }
		public int ProxyType { get; set; }
		public string Certificate { get; set; }
		public string Passphrase { get; set; }
		public bool DisableChunkingandPipelining { get; set; }
	}

	public class MessageConstruct
	{
		public string Subject { get; set; }
		public string From { get; set; }
		public string To { get; set; }
		public string Cc { get; set; }
		public string Bcc { get; set; }
		public string ReplyTo { get; set; }
		public string Body { get; set; }
		public bool IsBodyFile { get; set; }
		public bool IsHtml { get; set; }
		public string Attachments { get; set; }
		public string Importance { get; set; }
		public string Sensitivity { get; set; }
		public bool IsDeliveryReceiptRequested { get; set; }
		public bool IsReadReceiptRequested { get; set; }
		public string CustomHeaders { get; set; }
		public string XMailer { get; set; }
	}
}
