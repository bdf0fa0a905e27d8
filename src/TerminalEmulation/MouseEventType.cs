namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Reported mouse event: A button down, B button up, C motion.
	/// </summary>
	internal enum MouseEventType
	{
		A,
		B,
		C
	}
}
