/*
 * Enumerations for email priority, sensitivity and WebDAV authentication mode, each with explicit
 * integer values.
 */
namespace BelveNex.Notifications
{
	public enum EmailPriority
	{
		Low = 0,
		Normal = 1,
		High = 2
	}

	public enum EmailSensitivity
	{
		Normal = 0,
		Personal = 1,
		Private = 2,
		Confidential = 3
	}

	public enum WebDavAuthentication
	{
		Basic = 0,
		Default = 1,
		Form = 2
	}
}
