namespace lorrira.Utils.Logging;

/// <summary>
/// Implemented by workers that report warnings for the user while they run.
/// </summary>
public interface IMessageReporting
{
	event EventHandler<MessageReportingEventArgs> MessageReporting;
}
