namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Screen erase: A screen only, B screen and history, C screen saved to history first.
	/// </summary>
	internal enum ScreenEraseMode
	{
		A,
		B,
		C
	}
}
