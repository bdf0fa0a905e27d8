/*
 * Internal proxy phases None, Handshake and Established; a default value reads None.
 */
namespace Rebex.Net
{
	internal enum ProxyPhase
	{
		None = 0,
		Handshake = 1,
		Established = 2
	}
}
