namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Blinking: A none, B slow, C rapid.
	/// </summary>
	internal enum TextBlink
	{
		A,
		B,
		C
	}
}
