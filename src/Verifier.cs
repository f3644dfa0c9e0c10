/*
 * Decides whether a TLS server certificate is accepted: built with true, it accepts any
 * certificate; otherwise it validates the chain against the common name and maps failure flags to
 * a Rebex rejection reason.
 */
using Rebex.Net;
using Rebex.Security.Certificates;

namespace BelveNex.Notifications
{
	public class Verifier : ICertificateVerifier
	{
		private bool AcceptCertificate { get; set; }

		public Verifier(bool accept)
		{
			AcceptCertificate = accept;
		}
		
		public TlsCertificateAcceptance Verify(TlsSocket socket, string commonName, CertificateChain certificateChain)
		{
			if (AcceptCertificate)
			{
				return TlsCertificateAcceptance.Accept;
			}

			// The checks below run in order and the first matching flag decides the result, so a
			// certificate that is both expired and revoked is reported as Expired.
			ValidationResult validationResult = certificateChain.Validate(commonName, ValidationOptions.None);

			if (validationResult.Valid)
			{
				return TlsCertificateAcceptance.Accept;
			}

			if ((validationResult.Status & ValidationStatus.TimeNotValid) != 0)
			{
				return TlsCertificateAcceptance.Expired;
			}

			if ((validationResult.Status & ValidationStatus.Revoked) != 0)
			{
				return TlsCertificateAcceptance.Revoked;
			}

			if ((validationResult.Status & ValidationStatus.RootNotTrusted) != 0
				|| (validationResult.Status & ValidationStatus.IncompleteChain) != 0
				|| (validationResult.Status & ValidationStatus.UnknownCA) != 0)
			{
				return TlsCertificateAcceptance.UnknownAuthority;
			}

			if ((validationResult.Status & ValidationStatus.CnNotMatch) != 0
				|| (validationResult.Status & ValidationStatus.UnknownError) != 0)
			{
				return TlsCertificateAcceptance.Other;
			}

			// Reached only when the validation flags match none of the groups checked above.
			return TlsCertificateAcceptance.Bad;
		}
	}
}
