/*
 * TLS MAC algorithm names; None is the zero default.
 */
namespace Rebex.Net
{
	public enum TlsMacAlgorithm
	{
		None = 0,
		MD5 = 1,
		SHA1 = 2,
		SHA256 = 3
	}
}
