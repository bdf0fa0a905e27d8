namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Mouse tracking: A off, B press only (X10), C press and release, D with motion while pressed, E all motion.
	/// </summary>
	internal enum MouseTrackingMode
	{
		A,
		B,
		C,
		D,
		E
	}
}
