/*
 * The connect, send and disconnect steps that an email client implements.
 */
namespace BelveNex.Notifications.Core
{
	public interface IEmail
	{
		void Connect();
		void Send(BelveNex.Constructs.v10.MessageConstruct msgConstruct);
		void Disconnect();
	}
}
