namespace Rebex
{
	/// <summary>
	/// Severity of a log entry, from the most detailed to none. A writer writes an entry when its
	/// <see cref="ILogWriter.Level"/> is less than or equal to the entry's level.
	/// </summary>
	public enum LogLevel
	{
		Verbose = 0,
		Debug = 1,
		Method = 2,
		Info = 3,
		Error = 4,
		Off = 5,
	}
}
