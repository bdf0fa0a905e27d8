namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Handles a resize requested by the remote application.
	/// </summary>
	public delegate void RemoteResizeEventHandler(object sender, RemoteResizeEventArgs e);
}
