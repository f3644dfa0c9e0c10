/*
 * Exercises the Exchange Web Services path against the local servers. Each test sends through the
 * dispatcher or an EWSClient, then uses Servers.Recorded to read back the raw HTTP request whose
 * text holds a GUID subject. One test checks how message fields map onto a CreateItem SOAP body.
 * One checks that autodiscovery fills in Url and Version only when certificate checks are switched
 * off for that server. One checks that an untrusted certificate stops the send before any request
 * is recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using BelveNex.Constructs.v10;
using BelveNex.Notifications.Exchange;
using Xunit;

namespace BelveNex.Notifications.Tests
{
	public class EwsTests
	{
		[Fact]
		public void DispatcherSendsWithCreateItem()
		{
			// The first attachment sits in a fresh temp folder, while the second is a bare
			// relative name in the working directory, so a file given without a folder must also
			// be found.
			string attachment = Path.Combine(Servers.NewFolder(), "report.txt");
			File.WriteAllText(attachment, "report");
			string subject = "ews " + Guid.NewGuid();
			string bare = subject + ".txt";
			File.WriteAllText(bare, "bare");

			Servers.Dispatch(new EmailServerConstruct
				{
					EmailProtocol = SendEmailProtocol.Ews, Protocol = "http", Server = "localhost:8080", EmailAddress = "boss@localhost",
					UserName = "notifier", Password = "secret", Impersonate = true, Version = 2
				},
				new MessageConstruct
				{
					Subject = subject, To = "one@localhost;two@localhost", Bcc = "", Body = "<b>done</b>", IsHtml = true, Attachments = attachment + ";" + bare,
					CustomHeaders = "X-One;1;X-Two;2"
				});

			// The bare file is removed once Dispatch returns; the checks below read only the
			// recorded request.
			File.Delete(bare);

			// Single fails on zero or several matches, so the GUID in the subject keeps this
			// request apart from those of other tests in the same folder.
			string request = Servers.Recorded(subject).Single();
			Assert.StartsWith("POST http://localhost:8080/EWS/Exchange.asmx", request);
			// Basic credentials are the base64 of user:password, here notifier:secret.
			Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("notifier:secret")), request);
			// Version = 2 in the construct is expected to produce this schema name.
			Assert.Contains("<t:RequestServerVersion Version=\"Exchange2010_SP1\" />", request);
			// Impersonate = true adds a ConnectingSID naming EmailAddress.
			Assert.Contains("<t:ConnectingSID><t:SmtpAddress>boss@localhost</t:SmtpAddress></t:ConnectingSID>", request);
			Assert.Contains("<m:CreateItem MessageDisposition=\"SendAndSaveCopy\">", request);
			// The semicolon-separated To string becomes one Mailbox element per address, in the
			// given order.
			Assert.Contains("<t:EmailAddress>one@localhost</t:EmailAddress></t:Mailbox><t:Mailbox><t:EmailAddress>two@localhost</t:EmailAddress>", request);
			// IsHtml selects BodyType HTML, and the markup is XML-escaped inside the element.
			Assert.Contains("<t:Body BodyType=\"HTML\">&lt;b&gt;done&lt;/b&gt;</t:Body>", request);
			// Name is the file name without its folder, and Content is the base64 of the file's
			// bytes.
			Assert.Contains("<t:Name>report.txt</t:Name><t:Content>" + Convert.ToBase64String(Encoding.UTF8.GetBytes("report")) + "</t:Content>", request);
			Assert.Contains("<t:Name>" + bare + "</t:Name>", request);
			// CustomHeaders is read as name;value pairs, each becoming a string extended property.
			Assert.Contains("PropertyName=\"X-One\" PropertyType=\"String\" /><t:Value>1</t:Value>", request);
			Assert.Contains("PropertyName=\"X-Two\" PropertyType=\"String\" /><t:Value>2</t:Value>", request);
			// An empty Bcc produces no BccRecipients element at all.
			Assert.DoesNotContain("BccRecipients", request);
		}

		[Fact]
		public void AutodiscoveryFindsTheServerOnlyWhenItsCertificateIsIgnored()
		{
			// Without IgnoreServerCertificate the local HTTPS certificate fails validation, so
			// Connect throws and Url stays null.
			var refused = new EmailServerConstruct { EmailAddress = "someone@localhost", UserName = "notifier", Password = "secret", UseAutoDiscovery = true };
			Assert.ThrowsAny<Exception>(() => new EWSClient(refused).Connect());
			Assert.Null(refused.Url);

			var server = new EmailServerConstruct
			{
				EmailAddress = "someone@localhost", UserName = "notifier", Password = "secret", UseAutoDiscovery = true, IgnoreServerCertificate = true
			};
			var client = new EWSClient(server);
			client.Connect();
			// Discovery writes its results back into the same construct; Version 4 is the position
			// of Exchange2013 in the version names checked in UtilitiesTests.
			Assert.Equal("https://localhost/EWS/Exchange.asmx", server.Url);
			Assert.Equal(4, server.Version);

			string subject = "autodiscovered " + Guid.NewGuid();
			client.Send(new MessageConstruct { Subject = subject, To = "one@localhost", Body = "found" });
			Assert.StartsWith("POST https://localhost/EWS/Exchange.asmx", Servers.Recorded(subject).Single());

			// The certificate is ignored for this server alone, not for another host of the process
			var other = Assert.Throws<WebException>(() => WebRequest.Create("https://127.0.0.1/").GetResponse());
			// TrustFailure shows the request got as far as TLS and failed on the certificate
			// rather than on connecting.
			Assert.Equal(WebExceptionStatus.TrustFailure, other.Status);
		}

		[Fact]
		public void SelfSignedCertificateIsRefused()
		{
			// Connect does not throw here; the certificate is first rejected when Send makes its
			// request.
			var client = new EWSClient(new EmailServerConstruct { Url = "https://127.0.0.1/EWS/Exchange.asmx", UserName = "notifier", Password = "secret" });
			client.Connect();
			string subject = "self-signed " + Guid.NewGuid();
			var refused = Assert.Throws<WebException>(() => client.Send(new MessageConstruct { Subject = subject, To = "one@localhost", Body = "refused" }));
			Assert.Equal(WebExceptionStatus.TrustFailure, refused.Status);
			// An empty record shows the handshake failed before any request text reached the
			// server.
			Assert.Empty(Servers.Recorded(subject));
		}
	}
}
