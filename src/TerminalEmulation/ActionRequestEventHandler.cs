namespace Rebex.TerminalEmulation
{
    /// <include file='ActionRequestEventHandler.xml' path='docs/member[@name="ActionRequestEventHandler"]/ActionRequestEventHandler/*' />
	public delegate void ActionRequestEventHandler(object sender, ActionRequestEventArgs e);
}
