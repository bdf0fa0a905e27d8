/*
 * Signature hash names; Unsupported is -1, so MD5 is the zero default.
 */
namespace Rebex.Security.Certificates
{
	public enum SignatureHashAlgorithm
	{
		Unsupported = -1,
		MD5 = 0,
		SHA1 = 1,
		MD5SHA1 = 2,
		GOST_R3411_94 = 3,
		SHA256 = 4,
		SHA384 = 5,
		SHA512 = 6
	}
}
