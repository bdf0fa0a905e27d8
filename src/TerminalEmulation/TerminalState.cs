namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Result of processing received data.
	/// </summary>
	public enum TerminalState
	{
		NoDataAvailable,
		DataReceived,
		Disconnected
	}
}
