/*
 * Internal session contract that extends ITerminal and IDisposable. It adds error reporting, a
 * disconnect notice, a log writer provider, and logging of formatted messages or byte ranges.
 */
using System;

namespace Rebex.TerminalEmulation
{
	internal interface ITerminalSession : ITerminal, IDisposable
	{
		void ReportError(Exception error);

		void NotifyDisconnected();

		ILogWriterProvider LogWriterProvider { get; }

		void Log(LogLevel level, string area, string message, byte[] data, int offset, int count);

		void Log(LogLevel level, string area, string format, params object[] args);
	}
}
