/*
 * Static helpers: one reads a text file using the system default encoding and filters its control
 * characters, and two list the names of Rebex SmtpAuthentication and EWS ExchangeVersion values.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Rebex.Net;

namespace BelveNex.Notifications
{
	public class Utilities
	{
		public static string GetFileContents(string fileName)
		{
			string fileContent = string.Empty;
			// FileMode.Open throws if the file does not exist.
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			using (StreamReader streamReader = new StreamReader(stream, Encoding.Default))
			{
				fileContent = streamReader.ReadToEnd();
			}

			return RemoveCharacters(fileContent);
		}

		/// <summary>
		/// Keeps characters of code 32 and above and tabs, replaces each '\n' with
		/// Environment.NewLine and drops all other control characters, including '\r', so "a\r\nb"
		/// becomes "a" + NewLine + "b".
		/// </summary>
		private static string RemoveCharacters(string fileContent)
		{
			var builder = new StringBuilder();
			for (int index = 0; index < fileContent.Length; index++)
			{
				char c = fileContent[index];

				if (c >= 32)
				{
					builder.Append(c);
					continue;
				}

				switch (c)
				{
					case '\t':
						builder.Append(c);
						break;
					case '\n':
						builder.Append(System.Environment.NewLine);
						break;
				}
			}

			return builder.ToString();
		}

		public static IEnumerable<string> GetSmtpAuthentication()
		{
			foreach (string value in System.Enum.GetNames(typeof(SmtpAuthentication)))
			{
				yield return value;
			}
		}

		public static IEnumerable<string> GetExchangeVersionNames()
		{
			foreach (var version in System.Enum.GetNames(typeof(ExchangeVersion)))
			{
				yield return version;
			}
		}
	}
}
