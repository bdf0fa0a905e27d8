namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Connection state of a shell channel.
	/// </summary>
	public enum ShellChannelState
	{
		NotConnected,
		Connected
	}
}
