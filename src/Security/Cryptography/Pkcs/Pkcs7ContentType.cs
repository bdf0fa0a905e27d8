/*
 * Internal PKCS#7 content types; the values skip from 2 to 6.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	internal enum Pkcs7ContentType
	{
		Data = 1,
		SignedData = 2,
		EncryptedData = 6
	}
}
