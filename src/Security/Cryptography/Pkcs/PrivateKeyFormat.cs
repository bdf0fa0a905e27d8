/*
 * Private key file formats; a default value reads Base64Pkcs8.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	public enum PrivateKeyFormat
	{
		Base64Pkcs8 = 0,
		Putty = 1,
		OpenSsh = 2,
		RawPkcs8 = 3
	}
}
