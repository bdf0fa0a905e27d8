namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Screen buffer: A primary, B alternate.
	/// </summary>
	internal enum JWB
	{
		A,
		B
	}
}
