/*
 * Symmetric algorithm ids; a default value reads AES.
 */
namespace Rebex.Security.Cryptography
{
	public enum SymmetricKeyAlgorithmId
	{
		AES = 0,
		TripleDES = 1,
		Twofish = 2,
		DES = 3,
		ArcTwo = 4,
		ArcFour = 5,
		Blowfish = 6
	}
}
