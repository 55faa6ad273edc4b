// Stand-in for the maker's Devolutions.Logging library, which can't be had:
// named loggers that raise OnLog with a LogEntry for each message.
using System;

namespace Devolutions.Logging
{
	public class LogEntry
	{
		public LogEntry(string level, string source, string message)
		{
			Level = level;
			Source = source;
			Message = message;
		}

		public DateTime Time { get; } = DateTime.Now;

		public string Level { get; }

		public string Source { get; }

		public string Message { get; }

		public string ToDisplayString()
		{
			return $"{Time:yyyy-MM-dd HH:mm:ss} {Level} {Source}: {Message}";
		}
	}

	public class Logger
	{
		private readonly string name;

		public Logger(string name)
		{
			this.name = name;
		}

		public static event Action<LogEntry> OnLog;

		public static Logger Default { get; } = new Logger("Default");

		public void Trace(string message) => Log("Trace", message);

		public void Info(string message) => Log("Info", message);

		public void Error(string message) => Log("Error", message);

		private void Log(string level, string message)
		{
			OnLog?.Invoke(new LogEntry(level, name, message));
		}
	}
}
