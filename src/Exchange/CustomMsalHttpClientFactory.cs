/*
 * Supplies MSAL with one HttpClient, built once in the constructor and returned on every call,
 * that goes through a WebProxy when a proxy server is given. EWSOnlineClient.Connect passes its
 * proxy settings here so that token requests take the same route as mail traffic.
 */
using Microsoft.Identity.Client;
using System.Net;
using System.Net.Http;

namespace BelveNex.Notifications.Exchange
{
    internal class CustomMsalHttpClientFactory : IMsalHttpClientFactory
    {

        private readonly HttpClient httpClient;

        public CustomMsalHttpClientFactory(string proxyServer, int proxyPort, string proxyUsername, string proxyPassword)
        {
            if (!string.IsNullOrEmpty(proxyServer))
            {
                WebProxy proxy = new WebProxy(proxyServer, proxyPort);
                // Credentials are attached only when both user name and password are non-empty;
                // otherwise the proxy is used without authentication.
                if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
                {
                    proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                }

                var handler = new HttpClientHandler()
                {
                    Proxy = proxy,
                    UseProxy = true
                };

                httpClient = new HttpClient(handler);
            }
            else
            {
                httpClient = new HttpClient();
            }
        }

        public HttpClient GetHttpClient()
        {
            return httpClient;
        }
    }
}
