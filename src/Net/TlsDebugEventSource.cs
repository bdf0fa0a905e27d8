/*
 * Direction of a TLS debug event, Sent or Received; Unspecified is zero.
 */
namespace Rebex.Net
{
	public enum TlsDebugEventSource
	{
		Unspecified = 0,
		Sent = 1,
		Received = 2
	}
}
