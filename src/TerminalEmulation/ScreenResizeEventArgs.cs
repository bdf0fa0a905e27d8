using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the ScreenResize event.
	/// </summary>
	public class ScreenResizeEventArgs : EventArgs
	{
	}
}
