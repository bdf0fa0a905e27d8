using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the ProcessingError event.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		private readonly Exception _exception;

		internal ErrorEventArgs(Exception exception)
		{
			_exception = exception;
		}

		/// <summary>
		/// Gets the exception that occurred.
		/// </summary>
		public Exception Exception
		{
			get { return _exception; }
		}
	}
}
