/*
 * Internal cipher direction, Encrypt or Decrypt; a default value reads Encrypt.
 */
namespace Rebex.Security.Cryptography
{
	internal enum CipherDirection
	{
		Encrypt = 0,
		Decrypt = 1
	}
}
