namespace lorrira.Utils.Logging;

/// <summary>
/// Kind of a log entry. Message, Info, Information, Warning and Error are meant for the user and
/// also go to <see cref="System.Diagnostics.Trace"/>; all others only go to the log file.
/// </summary>
public enum LogType
{
	Debug,
	Info,
	Information,
	Message,
	Warning,
	Error,
	LogError,
	LogicError,
	Exception,
	CatchedException,
	Exclog,
	ValueChecker,
	/// <summary>Written to the log file only.</summary>
	FileLog
}
