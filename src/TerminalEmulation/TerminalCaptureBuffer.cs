namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Captured buffer: A the active screen, B the other (primary or alternate) buffer.
	/// </summary>
	internal enum TerminalCaptureBuffer
	{
		A,
		B
	}
}
