using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the ProcessingError event.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		private readonly Exception _exception;
		private bool _handled;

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

		/// <summary>
		/// Gets or sets whether a handler dealt with the exception; otherwise it is rethrown.
		/// </summary>
		public bool Handled
		{
			get { return _handled; }
			set { _handled = value; }
		}
	}
}
