namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Result of polling a shell channel.
	/// </summary>
	public enum PollResult
	{
		NoData,
		DataAvailable,
		Closed
	}
}
