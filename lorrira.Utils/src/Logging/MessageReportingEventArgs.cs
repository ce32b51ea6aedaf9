/*
 * Carries one warning for the user, with its icon and text, through the IMessageReporting event.
 */
using lorrira.Utils.UI;

namespace lorrira.Utils.Logging;

public class MessageReportingEventArgs : EventArgs
{
	public MessageReportingEventArgs(IndependentMessageBoxIcon icon, string message)
	{
		Icon = icon;
		Message = message;
	}

	public IndependentMessageBoxIcon Icon { get; }

	public string Message { get; }
}
