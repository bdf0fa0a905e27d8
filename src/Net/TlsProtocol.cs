/*
 * Protocol versions as single values, not flags: the high byte is 0x03 and the low byte runs from
 * 0 to 3.
 */
namespace Rebex.Net
{
	public enum TlsProtocol
	{
		None = 0,
		SSL30 = 0x0300,
		TLS10 = 0x0301,
		TLS11 = 0x0302,
		TLS12 = 0x0303
	}
}
