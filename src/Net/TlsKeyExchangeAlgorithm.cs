/*
 * TLS key exchange algorithm names, with None as the zero default.
 */
namespace Rebex.Net
{
	public enum TlsKeyExchangeAlgorithm
	{
		None = 0,
		RSA = 1,
		DHE_RSA = 2,
		DHE_DSS = 3,
		DH_anon = 4
	}
}
