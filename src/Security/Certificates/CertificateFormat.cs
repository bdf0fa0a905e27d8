/*
 * Certificate encoding formats; no member is 0, so a default value has no name.
 */
namespace Rebex.Security.Certificates
{
	public enum CertificateFormat
	{
		Der = 1,
		Base64Der = 2,
		Pfx = 3
	}
}
