/*
 * Which side of a TLS connection, Server or Client; zero is None.
 */
namespace Rebex.Net
{
	public enum TlsConnectionEnd
	{
		None = 0,
		Server = 1,
		Client = 2
	}
}
