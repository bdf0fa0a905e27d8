using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the SelectionChanged event.
	/// </summary>
	public class SelectionChangedEventArgs : EventArgs
	{
	}
}
