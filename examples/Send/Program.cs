/*
 * Deserializes a ConfigurationConstruct and a MessageConstruct from the two XML files named on the
 * command line. It passes the first to SetupDispatcher, calls Connect, sends the second and
 * returns 0. Any exception, including a missing argument, prints its message to standard error and
 * returns 1.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using BelveNex.Constructs.v10;
using BelveNex.Notifications.Core;

namespace BelveNex.Examples
{
	/// <summary>
	/// Sends the message of one XML file with the configuration of another: Send.exe CONFIGURATION.xml MESSAGE.xml
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				var construct = Read<ConfigurationConstruct>(args[0]);
				var message = Read<MessageConstruct>(args[1]);
				using (var dispatcher = new NotificationDispatcher())
				{
					dispatcher.SetupDispatcher(construct);
					dispatcher.Connect();
					dispatcher.Send(message);
				}

				// Without a Url the server shows as Server:Port, so Server smtp with Port 25
				// prints smtp:25.
				Console.WriteLine("Sent \"{0}\" to {1} over {2} ({3}).", message.Subject, message.To, construct.EmailServer.EmailProtocol,
					construct.EmailServer.Url ?? construct.EmailServer.Server + ":" + construct.EmailServer.Port);
				return 0;
			}
			catch (Exception exception)
			{
				Console.Error.WriteLine("Not sent: " + exception.Message);
				return 1;
			}
		}

		private static T Read<T>(string path)
		{
			using (var stream = File.OpenRead(path))
				return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
		}
	}
}
