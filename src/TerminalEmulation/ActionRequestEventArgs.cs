using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the ActionRequested event.
	/// </summary>
	public class ActionRequestEventArgs : EventArgs
	{
		private readonly RequestedAction _action;
		private readonly int _number;
		private readonly int _number2;

		internal ActionRequestEventArgs(RequestedAction action, int number, int number2)
		{
			_action = action;
			_number = number;
			_number2 = number2;
		}

		/// <summary>
		/// Gets the requested action.
		/// </summary>
		public RequestedAction Action
		{
			get { return _action; }
		}

		/// <summary>
		/// Gets the first parameter (columns for ResizeScreen).
		/// </summary>
		public int Number
		{
			get { return _number; }
		}

		/// <summary>
		/// Gets the second parameter (rows for ResizeScreen).
		/// </summary>
		public int Number2
		{
			get { return _number2; }
		}
	}
}
