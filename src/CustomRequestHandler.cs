/*
 * Supplies a client certificate when a Rebex TLS connection asks for one, taken from a PFX file
 * whose path and password are given at construction.
 */
using Rebex.Net;
using Rebex.Security.Certificates;

namespace BelveNex.Notifications
{
    public class CustomRequestHandler : ICertificateRequestHandler
    {
        private string CertificatePath { get; set; }
        private string CertificatePassword { get; set; }

        public CustomRequestHandler(string certpath, string certpassword)
        {
            this.CertificatePath = certpath;
            this.CertificatePassword = certpassword;
        }
        
        public CertificateChain Request(TlsSocket socket, DistinguishedName[] issuers)
        {            
            // Reloads the PFX on each request; the issuers the server accepts are not consulted.
            Certificate certificate = Certificate.LoadPfx(CertificatePath, CertificatePassword);
            return CertificateChain.BuildFrom(certificate);
        }

    }
}
