/*
 * Delegate type for handlers that receive a sender and DataReceivedEventArgs.
 */
namespace Rebex.TerminalEmulation
{
	public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
