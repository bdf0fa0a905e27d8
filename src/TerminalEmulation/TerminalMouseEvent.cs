using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Mouse events the remote application asked to be reported.
	/// </summary>
	[Flags]
	internal enum TerminalMouseEvent
	{
		Down = 1,
		Up = 2,
		Move = 4
	}
}
