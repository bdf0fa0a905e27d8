using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the CursorColor event: the colours of the cell under the cursor, and the
	/// default cursor colours. A handler sets ForeColor and BackColor to the colours to draw.
	/// </summary>
	public class CursorColorEventArgs : EventArgs
	{
		private readonly bool _blinkPhase;
		private readonly int _cellForeColor;
		private readonly int _cellBackColor;

		internal CursorColorEventArgs(bool blinkPhase, int cellForeColor, int cellBackColor, int backColor, int foreColor)
		{
			_blinkPhase = blinkPhase;
			_cellForeColor = cellForeColor;
			_cellBackColor = cellBackColor;
			BackColor = backColor;
			ForeColor = foreColor;
		}

		/// <summary>
		/// Gets the cursor blink phase.
		/// </summary>
		public bool BlinkPhase
		{
			get { return _blinkPhase; }
		}

		/// <summary>
		/// Gets the palette index of the cell's foreground colour.
		/// </summary>
		public int CellForeColor
		{
			get { return _cellForeColor; }
		}

		/// <summary>
		/// Gets the palette index of the cell's background colour.
		/// </summary>
		public int CellBackColor
		{
			get { return _cellBackColor; }
		}

		/// <summary>
		/// Gets or sets the palette index of the cursor's foreground colour.
		/// </summary>
		public int ForeColor { get; set; }

		/// <summary>
		/// Gets or sets the palette index of the cursor's background colour.
		/// </summary>
		public int BackColor { get; set; }
	}
}
