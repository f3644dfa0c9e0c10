/*
 * Checks helpers from BelveNex.Utilities.v10: enum parsing with a fallback, the option lists for
 * SMTP authentication and Exchange versions, and reading a text file with control characters
 * removed.
 */
using System;
using System.IO;
using System.Linq;
using BelveNex.Utilities.v10;
using Xunit;

namespace BelveNex.Notifications.Tests
{
	public class UtilitiesTests
	{
		[Fact]
		public void StringToEnumTakesANameInAnyCaseOrANumberElseTheDefault()
		{
			Assert.Equal(EmailPriority.High, StringUtilities.StringToEnum("hIgH", EmailPriority.Normal));
			// A numeric string counts only if it names a defined value: 0 gives Low, while 7 falls
			// back to the default.
			Assert.Equal(EmailPriority.Low, StringUtilities.StringToEnum("0", EmailPriority.Normal));
			Assert.Equal(EmailPriority.Normal, StringUtilities.StringToEnum("Urgent", EmailPriority.Normal));
			Assert.Equal(EmailPriority.Normal, StringUtilities.StringToEnum("7", EmailPriority.Normal));
			// An empty string also yields the default.
			Assert.Equal(EmailPriority.Normal, StringUtilities.StringToEnum("", EmailPriority.Normal));
		}

		[Fact]
		public void ListsStartWithTheSmtpDefaultAndHoldTheVersionDiscoveryPicks()
		{
			Assert.Equal("Auto", Utilities.GetSmtpAuthentication().First());
			Assert.Equal("Exchange2013", Utilities.GetExchangeVersionNames().ElementAt(4));
		}

		[Fact]
		public void GetFileContentsDropsControlCharactersKeepsTabsAndEndsLinesWithNewLine()
		{
			string path = Path.Combine(Servers.NewFolder(), "body.txt");
			// The input has a tab, a CRLF, U+0001 and a bare LF; the tab stays, U+0001 goes, and
			// both line ends become Environment.NewLine.
			File.WriteAllText(path, "a\tb\r\nc\u0001d\n");

			Assert.Equal("a\tb" + Environment.NewLine + "cd" + Environment.NewLine, Utilities.GetFileContents(path));
		}
	}
}
