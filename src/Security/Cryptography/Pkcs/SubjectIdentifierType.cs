/*
 * Subject identifier kinds; value 3 is skipped, so PublicKey is 4.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	public enum SubjectIdentifierType
	{
		Unknown = 0,
		IssuerAndSerialNumber = 1,
		SubjectKeyIdentifier = 2,
		PublicKey = 4
	}
}
