using System;

namespace Rebex
{
	/// <summary>
	/// Receives the log entries of a session.
	/// </summary>
	public interface ILogWriter
	{
		LogLevel Level { get; set; }

		void Write(LogLevel level, Type objectType, int objectId, string area, string message);

		void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length);
	}
}
