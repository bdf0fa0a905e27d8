/*
 * Bulk cipher names for TLS, with None as the zero default.
 */
namespace Rebex.Net
{
	public enum TlsBulkCipherAlgorithm
	{
		None = 0,
		RC4 = 1,
		RC2 = 2,
		DES = 3,
		TripleDES = 4,
		AES = 5,
		Twofish = 6
	}
}
