using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Font styles a TerminalFont loads beside the regular one.
	/// </summary>
	[Flags]
	public enum TerminalFontStyles
	{
		None = 0,
		Bold = 1,
		Italic = 2
	}
}
