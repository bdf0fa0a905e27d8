/*
 * Internal flag set whose bit values match BlinkingText member for member, from LightColor to
 * LightBackColor.
 */
using System;

namespace Rebex.TerminalEmulation
{
	[Flags]
	internal enum TextEffects
	{
		LightColor = 1 << 0,
		Italic = 1 << 1,
		Underline = 1 << 2,
		Bold = 1 << 3,
		InverseColor = 1 << 4,
		LightBackColor = 1 << 5
	}
}
