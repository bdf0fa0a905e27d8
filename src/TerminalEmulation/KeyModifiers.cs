/*
 * Internal flag set of modifier keys; All (7) equals Shift, Control and Alt combined.
 */
using System;

namespace Rebex.TerminalEmulation
{
	[Flags]
	internal enum KeyModifiers
	{
		None = 0,
		Shift = 1,
		Control = 2,
		Alt = 4,
		All = 7
	}
}
