/*
 * Certificate verdicts: Accept is 0, the two check failures are negative and the rest are
 * positive. Other is 46, so the values are not in listing order.
 */
namespace Rebex.Net
{
	public enum TlsCertificateAcceptance
	{
		Accept = 0,
		CommonNameMismatch = -1,
		RevocationCheckFailed = -2,
		Bad = 42,
		Unsupported = 43,
		Revoked = 44,
		Expired = 45,
		UnknownAuthority = 48,
		Other = 46
	}
}
