/*
 * Drives the WebDAV path through the dispatcher and inspects the HTTP requests recorded by the
 * local server. A send is a PUT of the MIME message into the sender's Drafts folder, then a MOVE
 * of that same URL to the submission URI. Form authentication first adds a POST to the OWA logon
 * page, and the cookie from that logon must accompany the PUT.
 */
using System;
using System.IO;
using System.Linq;
using BelveNex.Constructs.v10;
using Xunit;

namespace BelveNex.Notifications.Tests
{
	public class WebdavTests
	{
		[Fact]
		public void DispatcherPutsTheMessageIntoDraftsAndMovesItToSubmission()
		{
			string attachment = Path.Combine(Servers.NewFolder(), "report.txt");
			File.WriteAllText(attachment, "report");
			string subject = "webdav " + Guid.NewGuid();

			Servers.Dispatch(new EmailServerConstruct
				{
					EmailProtocol = SendEmailProtocol.Webdav, Protocol = "http", Server = "localhost:8080", EmailAddress = "notifier@localhost",
					UserName = "notifier", Password = "secret", AuthenticationType = "basic"
				},
				new MessageConstruct
				{
					Subject = subject, From = "notifier@localhost", To = "one@localhost;two@localhost", Body = "done", Attachments = attachment,
					CustomHeaders = "X-Job;nightly", Importance = "High"
				});

			string put = Servers.Recorded(subject).Single();
			// The URL is cut from the first request line by skipping the four characters of "PUT "
			// and stopping at the first newline.
			string url = put.Substring(4, put.IndexOf('\n') - 4);
			Assert.StartsWith("PUT http://localhost:8080/exchange/notifier@localhost/Drafts/", put);
			// Semicolons in To become a comma-separated header.
			Assert.Contains("To: one@localhost, two@localhost", put);
			Assert.Contains("X-Job: nightly", put);
			// Importance High is written in lower case.
			Assert.Contains("Importance: high", put);
			Assert.Contains("filename=report.txt", put);
			// The MOVE is found by the PUT's URL, which ties both requests to one message.
			string move = Servers.Recorded("MOVE " + url).Single();
			Assert.Contains("Destination: http://localhost:8080/exchange/notifier@localhost/##DavMailSubmissionURI##/", move);
		}

		[Fact]
		public void FormLogonSendsItsCookieWithThePut()
		{
			// A unique user name lets the logon POST be found by its username= form field.
			string user = "form" + Guid.NewGuid().ToString("N");
			string subject = "form " + user;

			Servers.Dispatch(new EmailServerConstruct
				{
					EmailProtocol = SendEmailProtocol.Webdav, Protocol = "http", Server = "localhost:8080", EmailAddress = "notifier@localhost",
					UserName = user, Password = "secret", AuthenticationType = "Form"
				},
				new MessageConstruct { Subject = subject, From = "notifier@localhost", To = "one@localhost", Body = "done" });

			Assert.StartsWith("POST http://localhost:8080/exchweb/bin/auth/owaauth.dll", Servers.Recorded("username=" + user).Single());
			Assert.Contains("Cookie: sessionid=", Servers.Recorded(subject).Single());
		}
	}
}
