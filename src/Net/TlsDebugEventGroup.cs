/*
 * Groups for TLS debug events; a default value reads Info.
 */
namespace Rebex.Net
{
	public enum TlsDebugEventGroup
	{
		Info = 0,
		HandshakeMessage = 1,
		Alert = 2,
		StateChange = 3,
		CipherSpec = 4
	}
}
