/*
 * Asymmetric algorithm ids; value 2 is unused, and DiffieHellman is 3.
 */
namespace Rebex.Security.Cryptography
{
	public enum AsymmetricKeyAlgorithmId
	{
		RSA = 0,
		DSA = 1,
		DiffieHellman = 3
	}
}
