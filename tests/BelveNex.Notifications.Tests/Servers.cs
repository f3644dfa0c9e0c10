using System;
using System.IO;
using System.Linq;
using BelveNex.Constructs.v10;
using BelveNex.Notifications.Core;
using MimeKit;

namespace BelveNex.Notifications.Tests
{
	/// <summary>
	/// The servers that run.sh starts on localhost, and what they wrote under .run/.
	/// </summary>
	internal static class Servers
	{
		public static readonly string Work = Path.Combine(FindRoot(AppDomain.CurrentDomain.BaseDirectory), ".run");

		public static void Dispatch(EmailServerConstruct server, MessageConstruct message)
		{
			using (var dispatcher = new NotificationDispatcher())
			{
				dispatcher.SetupDispatcher(new ConfigurationConstruct { NotificationType = NotificationType.Email, EmailServer = server });
				dispatcher.Connect();
				dispatcher.Send(message);
			}
		}

		/// <summary>The message in the Maildir under .run/<paramref name="maildir"/> whose subject is <paramref name="subject"/>.</summary>
		public static MimeMessage Mail(string maildir, string subject)
		{
			return Directory.GetFiles(Path.Combine(Work, maildir, "new")).Select(f => MimeMessage.Load(f)).Single(m => m.Subject == subject);
		}

		/// <summary>The requests that the stand-in Exchange server recorded and that hold <paramref name="marker"/>.</summary>
		public static string[] Recorded(string marker)
		{
			return Directory.GetFiles(Path.Combine(Work, "exchange")).OrderBy(f => f).Select(File.ReadAllText).Where(t => t.Contains(marker)).ToArray();
		}

		public static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		}

		private static string FindRoot(string folder)
		{
			return File.Exists(Path.Combine(folder, "BelveNex.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
		}
	}
}
