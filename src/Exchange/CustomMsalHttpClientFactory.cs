using Microsoft.Identity.Client;
using System.Net;
using System.Net.Http;

namespace BelveNex.Notifications.Exchange
{
    internal class CustomMsalHttpClientFactory : IMsalHttpClientFactory
    {

        private readonly HttpClient s_httpClient;

        public CustomMsalHttpClientFactory(string proxyServer, int proxyPort, string proxyUsername, string proxyPassword)
        {
            if (!string.IsNullOrEmpty(proxyServer))
            {
                WebProxy proxy = new WebProxy(proxyServer, proxyPort);
                if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
                {
                    proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                }

                var handler = new HttpClientHandler()
                {
                    Proxy = proxy,
                    UseProxy = true
                };

                s_httpClient = new HttpClient(handler);
            }
            else
            {
                s_httpClient = new HttpClient();
            }
        }

        public HttpClient GetHttpClient()
        {
            return s_httpClient;
        }
    }
}
