namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Selection unit: A character, B word, C line.
	/// </summary>
	internal enum SelectionUnit
	{
		A,
		B,
		C
	}
}
