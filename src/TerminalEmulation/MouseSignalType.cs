using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Kind of a mouse report: a button pressed or released, or the mouse moved.
	/// </summary>
	[Flags]
	internal enum MouseSignalType
	{
		ButtonDown = 1,
		ButtonUp = 2,
		Motion = 4
	}
}
