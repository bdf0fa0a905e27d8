namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// How received data is processed; the values equal DataProcessingMode's.
	/// </summary>
	public enum TerminaProcessingMode
	{
		None = 0,
		Automatic = 1
	}
}
