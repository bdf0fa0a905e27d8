namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// One character cell of the screen. ForeColor and BackColor are palette indexes.
	/// </summary>
	internal struct TerminalCell
	{
		public char Character;

		public int ForeColor;

		public int BackColor;

		public bool Italic;

		public bool Bold;

		public bool Blink;

		/// <summary>
		/// The row continues on the next one (set on the last cell of a wrapped row).
		/// </summary>
		public bool IgnoreEndOfLine;

		public ConsoleUnderline Underline;
	}
}
