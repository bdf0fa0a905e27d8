/*
 * Key algorithm names; Unsupported is -1, which leaves RSA as the zero default.
 */
namespace Rebex.Security.Certificates
{
	public enum KeyAlgorithm
	{
		Unsupported = -1,
		RSA = 0,
		DSA = 1,
		GOST_R3410_2001 = 2
	}
}
