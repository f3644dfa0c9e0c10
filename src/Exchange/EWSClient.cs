/*
 * Sends mail through Exchange Web Services using settings from an email server construct. Connect
 * optionally runs Autodiscover to fill the URL and version, then builds the ExchangeService with
 * credentials, impersonation, URL, user agent and proxy, and installs its own certificate check
 * for the process. Send builds an EmailMessage from a message construct, expanding semicolon
 * lists, file bodies, wildcard attachments and header pairs, and sends it with a saved copy. Send
 * depends on the service Connect creates, and Disconnect drops it.
 */
using BelveNex.Constructs.v10;
using BelveNex.Notifications.Core;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using BelveNex.Utilities.v10;

namespace BelveNex.Notifications.Exchange
{
    /// <summary>
    /// Represents an Exchange Web Services client
    /// </summary>
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("C3620FCD-A46F-4919-89C2-2BDDCAB7FFB7")]
    public class EWSClient : IEmail
    {
        #region Privates
        /// <summary>
        /// Created by Connect and cleared by Disconnect; Send uses it as it stands.
        /// </summary>
        private ExchangeService Service { get; set; }
        private EmailServerConstruct Server { get; set; } 
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public EWSClient() { }

        /// <summary>
        /// Overload ctor
        /// </summary>
        /// <param name="serverConstruct">The configuration construct passed to class</param>
        public EWSClient(EmailServerConstruct serverConstruct)
        {
            Server = serverConstruct;
        } 
        #endregion

        #region Public Functions
        /// <summary>
        /// Connects to the supplied Exchange endpoint
        /// </summary>       
        public void Connect()
        {
            // Auto-discovery overwrites Server.Url and Server.Version, which the steps below then
            // read.
            if (Server.UseAutoDiscovery)
            {
                Discover.AutoDiscoverEWSUrl(Server);
            }

            // Registered after Autodiscover so this client's check replaces the one Discover
            // installed; the callback is process-wide, so the last registration applies to every
            // connection.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);

            // A negative version falls back to the service's own default; zero or more is cast
            // straight to an ExchangeVersion value.
            if (Server.Version >= 0)
            {
                Service = new ExchangeService((ExchangeVersion)Server.Version);
            } else
            {
                Service = new ExchangeService();
            }                      

            // Same rule as discovery: "default", in any case, uses the running account's
            // credentials; otherwise user name and password, plus the domain when set.
            if (!string.IsNullOrWhiteSpace(Server.AuthenticationType) &&
                Server.AuthenticationType.Equals("default", System.StringComparison.OrdinalIgnoreCase))
                Service.UseDefaultCredentials = true;
            else
            {
                if (string.IsNullOrEmpty(Server.DomainName))
                    Service.Credentials = new WebCredentials(Server.UserName, Server.Password);
                else
                    Service.Credentials = new WebCredentials(Server.UserName, Server.Password, Server.DomainName);
            }

            if (Server.Impersonate)
                Service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, Server.EmailAddress);


            // The URL must be a valid absolute URI by now, whether from configuration, the
            // dispatcher or auto-discovery; a null or malformed value makes the Uri constructor
            // throw.
            Service.Url = new Uri(Server.Url);

            if (!string.IsNullOrWhiteSpace(Server.UserAgent))
                Service.UserAgent = Server.UserAgent;
            
            if (!string.IsNullOrEmpty(Server.ProxyServer))
            {
                WebProxy proxy = new WebProxy(Server.ProxyServer, Server.ProxyPort);
                // Proxy credentials are attached only when both user name and password are
                // present; otherwise the proxy is used without credentials.
                if (!string.IsNullOrEmpty(Server.ProxyUsername) &&
                    !string.IsNullOrEmpty(Server.ProxyPassword))
                {
                    proxy.Credentials = new NetworkCredential(Server.ProxyUsername, Server.ProxyPassword);
                }
                Service.WebProxy = proxy;
            }            
        }

        /// <summary>
        /// Sends the specified message and attachments
        /// </summary>
        /// <param name="msgConstruct">The subject, body and recipient information</param>
        public void Send(MessageConstruct msgConstruct)
        {
            #region Message Object
            // Needs Connect to have run, since the message is bound to Service.
            EmailMessage msg = new EmailMessage(Service);
            

            msg.Subject = msgConstruct.Subject;

            if (!string.IsNullOrEmpty(msgConstruct.From))
            {
                msg.From = msgConstruct.From;
            }

            if (!string.IsNullOrEmpty(msgConstruct.To))
            {
                // Empty entries are dropped and each address trimmed, e.g. "a; b;" adds "a" and
                // "b".
                foreach (string to in msgConstruct.To.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.ToRecipients.Add(to.Trim());
                }
            }

            if (!string.IsNullOrEmpty(msgConstruct.Cc))
            {
                foreach (string cc in msgConstruct.Cc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.CcRecipients.Add(cc.Trim());
                }
            }

            if (!string.IsNullOrEmpty(msgConstruct.Bcc))
            {
                foreach (string bcc in msgConstruct.Bcc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.BccRecipients.Add(bcc.Trim());
                }
            }
         

            if (!string.IsNullOrEmpty(msgConstruct.ReplyTo))
            {
                foreach (string reply in msgConstruct.ReplyTo.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.ReplyTo.Add(reply.Trim());
                }
            }

            string sBody = msgConstruct.Body;
            // When IsBodyFile is set, Body holds a file path and that file's contents become the
            // body.
            if (msgConstruct.IsBodyFile)
            {
                sBody = Utilities.GetFileContents(msgConstruct.Body);
            }

            if (msgConstruct.IsHtml)
            {
                msg.Body = new MessageBody(BodyType.HTML, sBody);
            }
            else
            {
                msg.Body = new MessageBody(BodyType.Text, sBody);
            }

            if (!string.IsNullOrEmpty(msgConstruct.Attachments))
            {
                // Each entry is resolved against the current directory and its file-name part is
                // used as a search pattern, so "logs\*.txt" attaches every matching file and a
                // pattern with no match adds nothing.
                foreach (string msgAttach in msgConstruct.Attachments.Split(';'))
                {
                    foreach (string sFile in Directory.GetFiles(Path.GetDirectoryName(
                                            Path.Combine(Environment.CurrentDirectory, msgAttach)), Path.GetFileName(msgAttach)))
                    {
                        msg.Attachments.AddFileAttachment(sFile);
                    }
                }
            }        

            // Importance and sensitivity are parsed from their text, with Normal passed as the
            // default value.
            msg.Importance = StringUtilities.StringToEnum<Importance>(msgConstruct.Importance, Importance.Normal);
            msg.Sensitivity = StringUtilities.StringToEnum<Sensitivity>(msgConstruct.Sensitivity, Sensitivity.Normal);


            msg.IsDeliveryReceiptRequested = msgConstruct.IsDeliveryReceiptRequested;
            msg.IsReadReceiptRequested = msgConstruct.IsReadReceiptRequested;

            if (!string.IsNullOrEmpty(msgConstruct.CustomHeaders))
            {
                // Headers are flat name;value pairs read two at a time: "X-A;1;X-B" sets X-A to
                // "1" and X-B, whose value is missing, to an empty string.
                string[] sHeaders = msgConstruct.CustomHeaders.Split(';');
                for (int index = 0; index < sHeaders.Length; index++)
                {
                    string sKey = sHeaders[index];
                    string sValue = string.Empty;
                    index++;
                    if (index != sHeaders.Length)
                        sValue = sHeaders[index];
                    // Each pair becomes a string property in the Internet headers property set.
                    msg.SetExtendedProperty(new
                        ExtendedPropertyDefinition(DefaultExtendedPropertySet.InternetHeaders, sKey, MapiPropertyType.String),
                        sValue);
                }
            }

            // Sends the message and keeps a copy in the mailbox's Sent Items folder.
            msg.SendAndSaveCopy();

            #endregion
        }

        /// <summary>
        /// Disconnects from the specified service endpoint
        /// </summary>
        public void Disconnect()
        {
            // Only drops the service reference; Connect must run again before another Send.
            if (Service != null)
                Service = null;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// An instance callback, so it reads this client's Server settings each time it runs.
        /// </summary>
        private bool CertificateValidationCallBack(
                                               object sender,
                                               X509Certificate certificate,
                                               X509Chain chain,
                                               SslPolicyErrors sslPolicyErrors)
        {
            // The certificate is ignored for this server alone; other connections of the process keep the default check.
            if (Server.IgnoreServerCertificate && sender is HttpWebRequest request && request.RequestUri.Host == new Uri(Server.Url).Host)
                return true;
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // In all other cases, errors in the certificate chain included, return false.
            return false;

        }
        #endregion
    }
}
