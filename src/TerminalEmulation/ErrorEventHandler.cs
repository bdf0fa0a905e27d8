/*
 * Delegate type for handlers that receive a sender and ErrorEventArgs.
 */
namespace Rebex.TerminalEmulation
{
	public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
}
