namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Captured buffer: A primary, B alternate.
	/// </summary>
	internal enum GWB
	{
		A,
		B
	}
}
