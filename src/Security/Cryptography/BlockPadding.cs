/*
 * Internal padding modes; neither one is 0, so a default value has no name.
 */
namespace Rebex.Security.Cryptography
{
	internal enum BlockPadding
	{
		None = 1,
		Pkcs7 = 2
	}
}
