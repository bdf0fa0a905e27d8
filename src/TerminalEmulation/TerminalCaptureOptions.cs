using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Options of a saved screen.
	/// </summary>
	[Flags]
	public enum TerminalCaptureOptions
	{
		None = 0,
		SaveHistory = 1,
		DoNotHideCursor = 2,
		SaveTerminalResolution = 4
	}
}
