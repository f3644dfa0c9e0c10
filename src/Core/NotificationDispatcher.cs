/*
 * Routes notifications through one email client chosen from configuration. SetupDispatcher stores
 * the configuration and, for the email notification type, builds an SMTP, WebDAV or EWS client,
 * filling in the Exchange URL for the latter two. Connect, Send and Dispose then forward to that
 * client only while the type is email. SetupDispatcher must run first, because Connect and Send
 * read the stored configuration without a null check. The class is exposed to COM with a dual
 * interface.
 */
using BelveNex.Constructs.v10;
using BelveNex.Notifications.Exchange;
using BelveNex.Notifications.Smtp;
using BelveNex.Notifications.Core;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Rebex.Net;
using Rebex.Security.Certificates;
using BelveNex.Utilities.v10;


namespace BelveNex.Notifications.Core
{
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("7F2459D0-F3F2-47D1-888E-D4F69A2C65F9")]
    public class NotificationDispatcher : IDisposable
    {
        #region Constructor
        /// <summary>
        /// Notification orchestrator
        /// </summary>
        public NotificationDispatcher() { }
        #endregion

        #region Privates
        /// <summary>
        /// Set only for the email type and null otherwise, which is why every forwarding call
        /// checks the type before using it.
        /// </summary>
        private IEmail Email { get; set; }
        private ConfigurationConstruct Construct { get; set; }
        #endregion

        #region Public Notification Methods
        /// <summary>
        /// Sets up the notification dispatcher
        /// </summary>
        /// <param name="construct">The configuration construct</param>
        public void SetupDispatcher(ConfigurationConstruct construct)
        {
            Construct = construct;

            if (Construct.NotificationType == NotificationType.Email)
            {
                if (Construct.EmailServer.EmailProtocol == SendEmailProtocol.Smtp)
                    Email = new SmtpClient(Construct.EmailServer);
                else if (Construct.EmailServer.EmailProtocol == SendEmailProtocol.Webdav)
                {
                    Construct.EmailServer.Url = string.Format("{0}://{1}/exchange/{2}", Construct.EmailServer.Protocol, Construct.EmailServer.Server, Construct.EmailServer.EmailAddress);
                    Email = new WebdavClient(Construct.EmailServer);
                }
                else
                {
                    // Every protocol other than SMTP and WebDAV falls through to EWS, with the URL
                    // fixed to the server's EWS endpoint; the EWS client's Connect replaces it
                    // when auto-discovery is on.
                    Construct.EmailServer.Url = string.Format("{0}://{1}/EWS/Exchange.asmx", Construct.EmailServer.Protocol, Construct.EmailServer.Server);
                    Email = new EWSClient(Construct.EmailServer);
                }
            }
        }

        /// <summary>
        /// Connects to the notification server
        /// </summary>
        public void Connect()
        {
            if (Construct.NotificationType == NotificationType.Email)
                Email.Connect();
        }

        /// <summary>
        /// Builds and sends the message
        /// </summary>
        /// <param name="msgConstruct">The message details</param>
        public void Send(MessageConstruct msgConstruct)
        {
            if (Construct.NotificationType == NotificationType.Email)
            {
                Email.Send(msgConstruct);
            }
        }

        /// <summary>
        /// Disconnects from the server
        /// </summary>
        public void Dispose()
        {
            // Both checks let Dispose run even if SetupDispatcher was never called or built no
            // client.
            if (Construct != null && Construct.NotificationType == NotificationType.Email)
            {
                if (Email != null)
                {
                    Email.Disconnect();
                } 
            }
        }
        #endregion
    }
}
