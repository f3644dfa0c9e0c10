/*
 * Sends email through Exchange Web Services for a COM-visible IEmail client, authenticating with
 * an app-only OAuth token from Azure AD. Connect must run first: it obtains the token with the
 * tenant, client ID and secret held in Server, then builds the ExchangeService that impersonates
 * Server.EmailAddress. Send maps a MessageConstruct onto an EmailMessage bound to that service and
 * sends it. Disconnect only drops the service reference. The proxy settings in Server are applied
 * twice, once to MSAL's HttpClient for the token endpoint and once to the ExchangeService for EWS
 * calls.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using BelveNex.Utilities.v11;
using BelveNex.Notifications.Core;
using BelveNex.Constructs.v11;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using System.IO;

namespace BelveNex.Notifications.Exchange
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("48806620-20D0-4D0A-BF34-4E8CBAE34E19")]
    [ComVisible(true)]
    public class EWSOnlineClient : IEmail
    {
        /// <summary>
        /// Null until Connect succeeds; Send builds its message on it, so Send before Connect has
        /// no service to use.
        /// </summary>
        private ExchangeService Service { get; set; }
        /// <summary>
        /// Read by Connect and by the certificate callback; only the second constructor sets it.
        /// </summary>
        private EmailServerConstruct Server { get; set; }


        public EWSOnlineClient()
        {
            
        }

        public EWSOnlineClient(EmailServerConstruct serverConstruct)
        {
            Server = serverConstruct;
        }

        public void Connect()
        {
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);

            // For the client credentials flow the scope is always
            //   the resource URI followed by '/.default'.
            string[] scopes = new[] { "https://outlook.office.com/.default" };

            AuthenticationResult result = null;
            try
            {
                var app = ConfidentialClientApplicationBuilder.Create(Server.ClientID)
                    .WithAuthority(AzureCloudInstance.AzurePublic, Server.TenantID)
                    .WithClientSecret(Server.ClientSecret)
                    .WithHttpClientFactory(new CustomMsalHttpClientFactory(Server.ProxyServer, Server.ProxyPort, Server.ProxyUsername, Server.ProxyPassword))
                    .Build();

                // Blocks on the asynchronous token request; a failure inside it surfaces wrapped
                // in an AggregateException.
                result = app.AcquireTokenForClient(scopes).ExecuteAsync().Result;

                Service = new ExchangeService();
                Service.Url = new Uri(Server.Url);
                Service.Credentials = new OAuthCredentials(result.AccessToken);
                // Impersonation and the anchor headers all name the same mailbox, so every request
                // is routed to and acts as Server.EmailAddress.
                Service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, Server.EmailAddress);
                Service.HttpHeaders.Add("X-AnchorMailbox", Server.EmailAddress);
                Service.HttpHeaders.Add("X-PublicFolderMailbox", Server.EmailAddress);

                // proxy
                if (!string.IsNullOrEmpty(Server.ProxyServer))
                {
                    WebProxy proxy = new WebProxy(Server.ProxyServer, Server.ProxyPort);
                    // Credentials are attached only when both user name and password are
                    // non-empty, matching the rule in CustomMsalHttpClientFactory.
                    if (!string.IsNullOrEmpty(Server.ProxyUsername) && !string.IsNullOrEmpty(Server.ProxyPassword))
                    {
                        proxy.Credentials = new NetworkCredential(Server.ProxyUsername, Server.ProxyPassword);
                    }

                    Service.WebProxy = proxy;
                }
            }
            catch (MsalException ex)
            {
                if (ex.ErrorCode == "client_id_must_be_guid")
                {
                    throw new Exception("Client ID error");
                }
                else
                {
                    throw new Exception("Error acquiring access token: " + ex.Message);
                }
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception's message is kept, cut at its first CRLF: "Bad
                // tenant\r\nTrace ID: ..." becomes "Bad tenant".
                Exception innerException = ex.InnerExceptions[0];
                int index = innerException.Message.IndexOf("\r\n", StringComparison.InvariantCultureIgnoreCase);
                string s = index >= 0 ? innerException.Message.Substring(0, index) : innerException.Message;

                throw new Exception(s);
            }
            catch (ArgumentNullException ex)
            {
                string s = string.Empty;
                // Maps MSAL parameter names to the configuration field names; any other parameter
                // yields "Null parameter: " with nothing after it.
                switch (ex.ParamName)
                {
                    case "tenant":
                        s = "TenantId";
                        break;
                    case "clientSecret":
                        s = "ClientSecret";
                        break;
                    default:
                        break;
                }

                throw new Exception("Null parameter: " + s);
            }
            catch (Exception ex)
            {
                // Anything not matched above, such as a malformed Server.Url, is rethrown with
                // only its message kept.
                throw new Exception("Unexpected error: " + ex.Message);
            }
        }


        public void Send(MessageConstruct msgConstruct)
        {
            EmailMessage msg = new EmailMessage(Service);
            msg.Subject = msgConstruct.Subject;

            if (!string.IsNullOrEmpty(msgConstruct.From))
                msg.From = msgConstruct.From.Trim();

            if (!string.IsNullOrEmpty(msgConstruct.To))
            {
                foreach (string s in msgConstruct.To.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.ToRecipients.Add(s.Trim());
                }
            }

            if (!string.IsNullOrEmpty(msgConstruct.Cc))
            {
                foreach (string s in msgConstruct.Cc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.CcRecipients.Add(s.Trim());
                }
            }

            if (!string.IsNullOrEmpty(msgConstruct.Bcc))
            {
                foreach (string s in msgConstruct.Bcc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.BccRecipients.Add(s.Trim());
                }
            }

            if (!string.IsNullOrEmpty(msgConstruct.ReplyTo))
            {
                foreach (string s in msgConstruct.ReplyTo.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    msg.ReplyTo.Add(s.Trim());
                }
            }
            var body = msgConstruct.Body;
            if (msgConstruct.IsBodyFile)
            {
                // When IsBodyFile is set, Body holds a file path, and the file's contents replace
                // it as the message text.
                body = Utilities.GetFileContents(msgConstruct.Body);
            }

            if (msgConstruct.IsHtml)
            {
                msg.Body = new MessageBody(BodyType.HTML, body);
            }
            else
            {
                msg.Body = new MessageBody(BodyType.Text, body);
            }

            if (!string.IsNullOrEmpty(msgConstruct.Attachments))
            {
                string[] attachments = msgConstruct.Attachments.Split(';');

                foreach (string f in attachments)
                {
                    // Each entry is resolved against the current directory (a rooted entry stays
                    // as it is), and its file name part goes to Directory.GetFiles as a search
                    // pattern, so "logs\*.txt" attaches every .txt file in the logs folder under
                    // the current directory; an entry that matches no file attaches nothing.
                    string[] filePath = Directory.GetFiles(Path.GetDirectoryName(Path.Combine(Environment.CurrentDirectory, f)), Path.GetFileName(f));
                    foreach (string attachFile in filePath)
                    {
                        msg.Attachments.AddFileAttachment(attachFile);
                    }
                }
            }

            // Normal is passed to StringToEnum as the default value for both fields.
            msg.Importance = msgConstruct.Importance.StringToEnum(Importance.Normal);
            msg.Sensitivity = msgConstruct.Sensitivity.StringToEnum(Sensitivity.Normal);

            msg.IsDeliveryReceiptRequested = msgConstruct.IsDeliveryReceiptRequested;
            msg.IsReadReceiptRequested = msgConstruct.IsReadReceiptRequested;

            if (!string.IsNullOrEmpty(msgConstruct.CustomHeaders))
            {
                // Entries are read as name/value pairs, so the loop steps by two: "X-A;1;X-B;2"
                // sets X-A to "1" and X-B to "2".
                string[] custHeads = msgConstruct.CustomHeaders.Split(';');

                for (int i = 0; i < custHeads.Length; i++)
                {
                    string propName = custHeads[i];
                    string propValue = string.Empty;

                    // move to next position
                    i++;

                    // With an odd number of entries the last name has no value and is set to an
                    // empty string: "X-A;1;X-B" sets X-B to "".
                    if (i != custHeads.Length)
                        propValue = custHeads[i];

                    // Each header is written as a string property in the InternetHeaders set, so
                    // it goes out with the message's internet headers.
                    msg.SetExtendedProperty(new ExtendedPropertyDefinition(DefaultExtendedPropertySet.InternetHeaders, propName, MapiPropertyType.String), propValue);
                }
            }

            // Sends the message and keeps a copy in the impersonated mailbox's Sent Items.
            msg.SendAndSaveCopy();
        }

        public void Disconnect()
        {
            // Only the reference is cleared; a later Send needs another Connect.
            if (Service != null)
                Service = null;
        }

        /// <summary>
        /// Installed by Connect as the process-wide ServicePointManager callback, so it reads
        /// whatever Server this instance holds when a TLS handshake runs.
        /// </summary>
        private bool CertificateValidationCallBack(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // The certificate is ignored for this server alone; other connections of the process keep the default check.
            if (Server.IgnoreServerCertificate && sender is HttpWebRequest request && request.RequestUri.Host == new Uri(Server.Url).Host)
                return true;

            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // In all other cases, errors in the certificate chain included, return false.
            return false;
        }
    }
}
