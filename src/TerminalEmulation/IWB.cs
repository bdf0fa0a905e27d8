namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Blinking: A none, B slow, C rapid.
	/// </summary>
	internal enum IWB
	{
		A,
		B,
		C
	}
}
