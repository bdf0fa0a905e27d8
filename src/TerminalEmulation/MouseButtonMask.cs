using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Mouse buttons, as bits 20 to 22 of <see cref="System.Windows.Forms.MouseButtons"/> shifted down.
	/// </summary>
	[Flags]
	internal enum MouseButtonMask
	{
		Left = 1,
		Right = 2,
		Middle = 4,
		Any = Left | Right | Middle
	}
}
