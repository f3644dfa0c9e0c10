/*
 * Sends mail through Exchange's WebDAV interface using settings from an email server construct.
 * Connect builds a session with default or explicit network credentials and an optional proxy,
 * points it at the mailbox URL and, for forms authentication, logs in before use. Send copies the
 * message construct onto a WebDAV message and submits it through that session. Address lists are
 * passed on as the raw semicolon strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Independentsoft.Webdav.Exchange;
using Independentsoft.Webdav.Exchange.ContentClass;
using System.IO;
using System.Runtime.InteropServices;
using BelveNex.Notifications.Core;
using BelveNex.Utilities.v10;
using BelveNex.Constructs.v10;


namespace BelveNex.Notifications.Exchange
{
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("F2438D2F-4852-42F3-805D-B9674DE078EE")]
    public class WebdavClient : IEmail
    {
        #region Privates
        /// <summary>
        /// Created by Connect; Send uses it and Disconnect clears it.
        /// </summary>
        private Resource WebDavServer { get; set; }
        private EmailServerConstruct Server { get; set; } 
        #endregion

        #region Constructors
        public WebdavClient(EmailServerConstruct serverConstruct)
        {
            Server = serverConstruct;
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Connect to the supplied endpoint
        /// </summary>
        public void Connect()
        {
            ICredentials credentials;

            // AuthenticationType must not be null here, as it is read without a check; "default",
            // in any case, uses the process's default credentials.
            if (Server.AuthenticationType.Equals("default", System.StringComparison.OrdinalIgnoreCase))
                credentials = CredentialCache.DefaultCredentials;
            else
            {
                // The domain is passed even when empty.
                credentials = new NetworkCredential(Server.UserName, Server.Password, Server.DomainName);
            }

            WebdavSession session = new WebdavSession(credentials);

            if (!string.IsNullOrEmpty(Server.ProxyServer))
            {
                WebProxy proxy = new WebProxy(Server.ProxyServer, Server.ProxyPort);
                // Only the proxy user name is checked before credentials are attached.
                if (!string.IsNullOrEmpty(Server.ProxyUsername))
                    proxy.Credentials = new NetworkCredential(Server.ProxyUsername, Server.ProxyPassword);

                session.Proxy = proxy;
            }
            session.UserMailbox = Server.Url;
            WebDavServer = new Resource(session);

            // Forms authentication runs after the resource exists, against the same mailbox URL;
            // "form" is matched in any case.
            if (Server.AuthenticationType.Equals("form", StringComparison.InvariantCultureIgnoreCase))
            {
                WebDavServer.PerformFormsBasedAuthentication(Server.Url);
            }
        }

        /// <summary>
        /// Sends the message
        /// </summary>
        /// <param name="msgConstruct">The message details, including attachments</param>
        public void Send(MessageConstruct msgConstruct)
        {
            Message msg = new Message();
            #region Message Object

            msg.Subject = msgConstruct.Subject;
            msg.From = msgConstruct.From;
            // Recipient fields are copied as raw strings, semicolons included, with no splitting
            // or trimming.
            msg.To = msgConstruct.To;
            msg.Cc = msgConstruct.Cc;
            msg.ReplyTo = msgConstruct.ReplyTo;
            msg.Bcc = msgConstruct.Bcc;
            msg.XMailer = msgConstruct.XMailer;

            string sBody = msgConstruct.Body;
            if (msgConstruct.IsBodyFile)
            {
                sBody = Utilities.GetFileContents(msgConstruct.Body);
            }

            if (msgConstruct.IsHtml)
                msg.HtmlBody = sBody;
            else
                msg.Body = sBody;

            if (!string.IsNullOrEmpty(msgConstruct.Attachments))
            {
                List<string> sAttachments = new List<string>();
                // Same resolution as the EWS client: each entry is relative to the current
                // directory with a wildcard-capable file name, and every match is collected into
                // one array.
                foreach (string msgAttach in msgConstruct.Attachments.Split(';'))
                {
                    foreach (string sFile in Directory.GetFiles(Path.GetDirectoryName(
                                         Path.Combine(Environment.CurrentDirectory, msgAttach)), Path.GetFileName(msgAttach)))
                    {
                        sAttachments.Add(sFile);
                    }
                }
                msg.Attachment = sAttachments.ToArray();
            }

            // Receipt flags are set only when requested, leaving the message's own values
            // otherwise.
            if (msgConstruct.IsDeliveryReceiptRequested)
                msg.RequestDeliveryReport = true;

            if (msgConstruct.IsReadReceiptRequested)
                msg.ReadReceipt = true;

            msg.Importance = StringUtilities.StringToEnum<Importance>(msgConstruct.Importance, Importance.Normal);
            msg.Sensitivity = StringUtilities.StringToEnum<Sensitivity>(msgConstruct.Sensitivity, Sensitivity.Normal);

            if (!string.IsNullOrEmpty(msgConstruct.CustomHeaders))
            {
                List<Property> sHeaders = new List<Property>();
                // Same name;value pairing as the EWS client: "X-A;1;X-B" gives X-A = "1" and X-B =
                // "", each as a property in the mail-header namespace.
                string[] sHeaderParts = msgConstruct.CustomHeaders.Split(';');
                for (int index = 0; index < sHeaderParts.Length; index++)
                {
                    string sKey = sHeaderParts[index];
                    string sValue = string.Empty;
                    index++;
                    if (index != sHeaderParts.Length)
                        sValue = sHeaderParts[index];

                    sHeaders.Add(new Property(sKey, "urn:schemas:mailheader:", sValue));
                }
                // The header overload is used only when headers were given.
                WebDavServer.SendMessage(msg, sHeaders.ToArray());
            }
            else
                WebDavServer.SendMessage(msg);
            #endregion
        }

        /// <summary>
        /// Disconnect from the web service
        /// </summary>
        public void Disconnect()
        {
            // Only releases the resource; Connect must run again before the next Send.
            if (WebDavServer != null)
                WebDavServer = null;
        } 
        #endregion
    }
}
