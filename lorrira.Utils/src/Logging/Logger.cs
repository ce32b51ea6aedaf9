using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace lorrira.Utils.Logging;

/// <summary>
/// Thread-safe application log. Every entry is appended to <see cref="LogFileName"/> (when set);
/// entries meant for the user are also written to <see cref="Trace"/>, which feeds the progress
/// log. Logging never throws.
/// </summary>
public static class Logger
{
	private static readonly object fileLock = new();

	/// <summary>Log file; null or empty writes no file.</summary>
	public static string? LogFileName { get; set; }

	public static void Log(LogType logType, string subsystem, string message, params object?[]? args)
	{
		Log(null, logType, subsystem, message, args);
	}

	/// <summary>
	/// The message is formatted with args only when args are given, so a message holding braces
	/// is logged unchanged otherwise.
	/// </summary>
	public static void Log(Exception? exception, LogType logType, string subsystem, string message, params object?[]? args)
	{
		try
		{
			string text = Format(message, args);

			if (IsUserMessage(logType))
				Trace.WriteLine(exception == null ? text : text + " (" + exception.Message + ")");

			string? fileName = LogFileName;
			if (string.IsNullOrEmpty(fileName))
				return;

			StringBuilder line = new();
			line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
			line.Append(" [").Append(logType).Append("] ");
			line.Append(subsystem).Append(": ").Append(text);
			if (exception != null)
				line.AppendLine().Append(exception);
			line.AppendLine();

			lock (fileLock)
				File.AppendAllText(fileName, line.ToString());
		}
		catch
		{
			// Logging must never break the caller.
		}
	}

	private static string Format(string message, object?[]? args)
	{
		if (message == null)
			return string.Empty;
		if (args == null || args.Length == 0)
			return message;
		try
		{
			return string.Format(message, args);
		}
		catch (FormatException)
		{
			return message;
		}
	}

	private static bool IsUserMessage(LogType logType)
	{
		switch (logType)
		{
		case LogType.Message:
		case LogType.Info:
		case LogType.Information:
		case LogType.Warning:
		case LogType.Error:
			return true;
		default:
			return false;
		}
	}
}
