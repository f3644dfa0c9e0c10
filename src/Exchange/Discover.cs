/*
 * Finds the EWS endpoint for a mailbox through Exchange Autodiscover and writes the URL and a
 * detected server version back into the given construct. AutoDiscoverEWSUrl tries each
 * ExchangeVersion value in turn with the construct's credentials and impersonation settings,
 * stopping at the first attempt that leaves a URL. It installs a process-wide certificate callback
 * that reads a static flag copied from the construct. Redirects are followed only to HTTPS
 * targets.
 */
using System;
using System.Linq;
using BelveNex.Constructs.v10;
using Microsoft.Exchange.WebServices.Data;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace BelveNex.Notifications.Exchange
{
    public class Discover
    {
        /// <summary>
        /// Shared by all calls, so the latest AutoDiscoverEWSUrl call decides what the process-wide
        /// callback accepts.
        /// </summary>
        private static bool ignoreServerCertificate;

        public static void AutoDiscoverEWSUrl(EmailServerConstruct serverConstruct)
        {
            ignoreServerCertificate = serverConstruct.IgnoreServerCertificate;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);

            // Versions are tried in the enum's declaration order, and each name is parsed back
            // into its value for the service.
            string[] ewsVersions = Enum.GetNames(typeof(ExchangeVersion));
            for (int i = 0; i < ewsVersions.Length; i++)
            {
                String ewsVersion = ewsVersions[i];
                try
                {
                    var serviceVersion = (ExchangeVersion)Enum.Parse(typeof(ExchangeVersion), ewsVersion);
                    var service = new ExchangeService(serviceVersion);

                    // An authentication type of "default", in any case, uses the running account;
                    // anything else, null included, sends the user name and password, adding the
                    // domain only when one is set.
                    if (!string.IsNullOrWhiteSpace(serverConstruct.AuthenticationType)
                           && serverConstruct.AuthenticationType.Equals("default", System.StringComparison.OrdinalIgnoreCase))
                    {
                        service.UseDefaultCredentials = true;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(serverConstruct.DomainName))
                            service.Credentials = new WebCredentials(serverConstruct.UserName, serverConstruct.Password);
                        else
                            service.Credentials = new WebCredentials(serverConstruct.UserName, serverConstruct.Password, serverConstruct.DomainName);
                    }

                    if (serverConstruct.Impersonate)
                        service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, serverConstruct.EmailAddress);


                    // Throws when discovery fails; the catch below decides whether the next
                    // version is tried.
                    service.AutodiscoverUrl(serverConstruct.EmailAddress, RedirectionUrlValidationCallback);

                    if (service.Url != null)
                    {
                        serverConstruct.Url = service.Url.ToString();

                        // Binds to the root folder so that the server's version is sent back
                        Folder.Bind(service, WellKnownFolderName.Root);
                        if (service.ServerInfo != null)
                        {
                            // Maps the reported version to a stored enum value: major 15 gives
                            // Exchange2013; major 14 gives Exchange2010 for minor 0,
                            // Exchange2010_SP1 for minor 1 and Exchange2010_SP2 for any other
                            // minor, e.g. 14.2; every other major gives Exchange2007_SP1.
                            if (service.ServerInfo.MajorVersion == 15)
                            {
                                serverConstruct.Version = (int)ExchangeVersion.Exchange2013;
                            }
                            else if (service.ServerInfo.MajorVersion == 14)
                            {
                                if (service.ServerInfo.MinorVersion == 1)
                                    serverConstruct.Version = (int)ExchangeVersion.Exchange2010_SP1;
                                else if (service.ServerInfo.MinorVersion == 0)
                                    serverConstruct.Version = (int)ExchangeVersion.Exchange2010;
                                else
                                    serverConstruct.Version = (int)ExchangeVersion.Exchange2010_SP2;
                            }
                            else
                            {
                                serverConstruct.Version = (int)ExchangeVersion.Exchange2007_SP1;
                            }
                        }

                    }

                    // Ends the loop on any non-blank URL, so a URL already in the construct also
                    // stops it after the first attempt that does not throw.
                    if (!string.IsNullOrWhiteSpace(serverConstruct.Url))
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A message saying the Autodiscover service couldn't be located stops all
                    // further attempts; any other failure moves on to the next version, and if
                    // every version fails the construct's URL is left as it was.
                    string sError = !string.IsNullOrEmpty(ex.Message) ? ex.Message.ToLower() : string.Empty;
                    if (sError.Contains("the autodiscover service couldn't be located"))
                    {
                        break;
                    }
                }
            }
        }

        #region Validation Callbacks
        /// <summary>
        /// Enforces certificate validation
        /// </summary>
        /// <param name="sender">The actual subject</param>
        /// <param name="certificate">X509 Certificate of the destination server</param>
        /// <param name="chain">The certificate chain of the destination server</param>
        /// <param name="sslPolicyErrors">Internal<see cref="SslPolicyErrors"/> enumeration detailing any and all SSL issues. </param>
        /// <returns>Determines if the validation call back was invoked successfully</returns>
        private static bool CertificateValidationCallBack(
                                                object sender,
                                                X509Certificate certificate,
                                                X509Chain chain,
                                                SslPolicyErrors sslPolicyErrors)
        {
            // Accepts any certificate when the flag is set, and otherwise only one with no policy
            // errors.
            return ignoreServerCertificate || sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Prevents Autodiscover callbacks from failing on HTTP redirect to an HTTPS endpoint
        /// </summary>
        static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            Uri redirectionUri;
            // Only absolute HTTPS URLs are accepted; an HTTP or unparseable redirect target is
            // refused.
            if (!Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri))
                return false;

            return string.Equals(redirectionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
