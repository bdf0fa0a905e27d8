using System;
using System.Globalization;
using System.Text;

namespace Rebex
{
	/// <summary>
	/// Formats each log entry into one line and hands it to <see cref="WriteMessage"/>.
	/// </summary>
	public abstract class LogWriterBase : ILogWriter
	{
		private LogLevel _level;
		private readonly object _sync = new object();

		protected LogWriterBase()
		{
			_level = LogLevel.Info;
		}

		public virtual LogLevel Level
		{
			get { return _level; }
			set { _level = value; }
		}

		public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
		{
			Write(level, objectType, objectId, area, message, null, 0, 0);
		}

		public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
		{
			if (level < _level)
				return;

			StringBuilder line = new StringBuilder();
			line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
			line.Append(' ').Append(level.ToString().ToUpperInvariant());
			if (objectType != null)
				line.Append(' ').Append(objectType.Name).Append('(').Append(objectId.ToString(CultureInfo.InvariantCulture)).Append(')');
			line.Append(" [").Append(area).Append("] ").Append(message);
			// Data is appended as hexadecimal bytes, so the entry stays on one line.
			if (buffer != null)
			{
				line.Append(':');
				for (int i = 0; i < length; i++)
					line.Append(' ').Append(buffer[offset + i].ToString("X2", CultureInfo.InvariantCulture));
			}

			// Entries from several threads reach the subclass one at a time.
			lock (_sync)
			{
				WriteMessage(line.ToString());
			}
		}

		/// <summary>
		/// Writes one formatted log line.
		/// </summary>
		protected virtual void WriteMessage(string message)
		{
			System.Diagnostics.Trace.WriteLine(message);
		}
	}
}
