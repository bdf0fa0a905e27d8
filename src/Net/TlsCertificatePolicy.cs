/*
 * Client certificate policy: none, allowed or required; the zero default is NoClientCertificate.
 */
namespace Rebex.Net
{
	public enum TlsCertificatePolicy
	{
		NoClientCertificate = 0,
		AllowClientCertificate = 1,
		RequireClientCertificate = 2
	}
}
