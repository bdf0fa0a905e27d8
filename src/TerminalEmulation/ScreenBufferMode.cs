namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Screen buffer: A primary, B alternate.
	/// </summary>
	internal enum ScreenBufferMode
	{
		A,
		B
	}
}
