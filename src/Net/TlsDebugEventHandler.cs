/*
 * Delegate type for handlers that receive a sender and TlsDebugEventArgs.
 */
namespace Rebex.Net
{
	public delegate void TlsDebugEventHandler(object sender, TlsDebugEventArgs e);
}
