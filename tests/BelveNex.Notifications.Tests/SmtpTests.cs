/*
 * Sends mail through the SMTP path to the local servers and checks the delivered message, which
 * Servers.Mail loads from a Maildir folder by its unique subject. The tests cover how
 * MessageConstruct fields map onto MIME headers and parts. They also cover STARTTLS refusal and
 * the retry after SetupClient with IgnoreServerCertificate, the status of a failed connect, and
 * the client certificate chain read from a PFX file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BelveNex.Constructs.v10;
using BelveNex.Notifications.Smtp;
using MimeKit;
using Rebex.Net;
using Xunit;

namespace BelveNex.Notifications.Tests
{
	public class SmtpTests
	{
		[Fact]
		public void DispatcherSendsTheWholeMessage()
		{
			string folder = Servers.NewFolder();
			// The body holds U+0001 and a bare LF; delivery must drop the control character and
			// end the line with Environment.NewLine, as GetFileContents does in UtilitiesTests.
			File.WriteAllText(Path.Combine(folder, "body.html"), "<p>Job\u0001 done</p>\n");
			File.WriteAllText(Path.Combine(folder, "one.log"), "1");
			File.WriteAllText(Path.Combine(folder, "two.log"), "2");
			string subject = "smtp " + Guid.NewGuid();

			Servers.Dispatch(new EmailServerConstruct { EmailProtocol = SendEmailProtocol.Smtp, Server = "localhost", Port = 2525 },
				new MessageConstruct
				{
					Subject = subject, From = "notifier@localhost", To = "one@localhost;two@localhost", Cc = "cc@localhost", Bcc = "hidden@localhost",
					Body = Path.Combine(folder, "body.html"), IsBodyFile = true, IsHtml = true, Attachments = Path.Combine(folder, "*.log"),
					CustomHeaders = "X-One;1;X-Two;2", XMailer = "Mailer 1", Importance = "High", Sensitivity = "Confidential", IsReadReceiptRequested = true
				});

			MimeMessage mail = Servers.Mail("mail", subject);
			Assert.Equal(new[] { "one@localhost", "two@localhost" }, mail.To.Mailboxes.Select(m => m.Address));
			Assert.Equal("cc@localhost", mail.Cc.Mailboxes.Single().Address);
			// Bcc leaves no header, yet hidden@localhost appears in X-RcptTo, so it was still an
			// envelope recipient.
			Assert.Empty(mail.Bcc);
			Assert.Contains("hidden@localhost", mail.Headers["X-RcptTo"]);
			Assert.Equal("<p>Job done</p>" + Environment.NewLine, mail.HtmlBody);
			// The *.log pattern expands to both files; attachment order is not fixed, so names are
			// sorted before comparing.
			Assert.Equal(new[] { "one.log", "two.log" }, mail.Attachments.Select(a => a.ContentDisposition.FileName).OrderBy(n => n));
			Assert.Equal("1", mail.Headers["X-One"]);
			Assert.Equal("2", mail.Headers["X-Two"]);
			Assert.Equal("Mailer 1", mail.Headers["X-Mailer"]);
			Assert.Equal(MessageImportance.High, mail.Importance);
			// Sensitivity Confidential is written as the header value Company-Confidential.
			Assert.Equal("Company-Confidential", mail.Headers["Sensitivity"]);
			// IsReadReceiptRequested directs the receipt to the From address.
			Assert.Equal("notifier@localhost", mail.Headers["Disposition-Notification-To"]);
		}

		[Fact]
		public void StartTlsRefusesAnUntrustedCertificateUnlessIgnored()
		{
			// Explicit security means STARTTLS after a plain connect on port 2526.
			var server = new EmailServerConstruct { Server = "localhost", Port = 2526, Security = (int)SmtpSecurity.Explicit };
			var client = new SmtpClient(server);
			var refused = Assert.Throws<SmtpException>(() => client.Connect());
			// The exception message names the TlsCertificateAcceptance value that caused the
			// refusal.
			Assert.Contains(TlsCertificateAcceptance.UnknownAuthority.ToString(), refused.Message);

			string subject = "tls " + Guid.NewGuid();
			server.IgnoreServerCertificate = true;
			// SetupClient reapplies the changed construct to the same client, so the flag takes
			// effect on the next Connect.
			client.SetupClient(server);
			client.Connect();
			client.Send(new MessageConstruct { Subject = subject, From = "notifier@localhost", To = "one@localhost", Cc = "", Body = "over TLS" });
			client.Disconnect();

			MimeMessage mail = Servers.Mail("tlsmail", subject);
			Assert.Equal("over TLS", mail.TextBody.Trim());
			// An empty Cc string leaves the Cc header out entirely.
			Assert.False(mail.Headers.Contains(HeaderId.Cc));
		}

		[Fact]
		public void AFailedConnectThrowsAndDisposeStaysHarmless()
		{
			// Connect inside Dispatch fails on this port; the using block's Dispose then runs
			// without replacing the SmtpException.
			var server = new EmailServerConstruct { EmailProtocol = SendEmailProtocol.Smtp, Server = "localhost", Port = 2599 };
			var exception = Assert.Throws<SmtpException>(() => Servers.Dispatch(server, new MessageConstruct()));
			Assert.Equal(SmtpExceptionStatus.ConnectFailure, exception.Status);
		}

		[Fact]
		public void RequestHandlerReturnsTheCertificateOfThePfx()
		{
			string pfx = Path.Combine(Servers.Work, "client.pfx");

			// Both arguments are null, yet the result still starts with the PFX certificate
			// together with its private key.
			var chain = new CustomRequestHandler(pfx, "secret").Request(null, null);

			Assert.Equal(new X509Certificate2(pfx, "secret").Thumbprint, chain[0].Thumbprint);
			Assert.True(chain[0].HasPrivateKey);
		}
	}
}
