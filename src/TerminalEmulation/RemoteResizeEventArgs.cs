using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the RemoteResize event.
	/// </summary>
	public class RemoteResizeEventArgs : EventArgs
	{
		private readonly int _columns;
		private readonly int _rows;

		internal RemoteResizeEventArgs(int columns, int rows)
		{
			_columns = columns;
			_rows = rows;
		}

		/// <summary>
		/// Gets the requested number of columns.
		/// </summary>
		public int Columns
		{
			get { return _columns; }
		}

		/// <summary>
		/// Gets the requested number of rows.
		/// </summary>
		public int Rows
		{
			get { return _rows; }
		}
	}
}
