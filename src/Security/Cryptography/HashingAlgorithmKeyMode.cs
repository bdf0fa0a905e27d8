/*
 * Hash keying mode, HMAC or None; a default value reads None.
 */
namespace Rebex.Security.Cryptography
{
	public enum HashingAlgorithmKeyMode
	{
		None = 0,
		HMAC = 1
	}
}
