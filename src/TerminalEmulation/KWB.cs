namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Selection unit: A character, B word, C line.
	/// </summary>
	internal enum KWB
	{
		A,
		B,
		C
	}
}
