namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Action requested by the remote application.
	/// </summary>
	public enum RequestedAction
	{
		ResizeScreen
	}
}
