/*
 * Certificate inclusion choices; LeaveExisting is -1, so None is the zero default.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	public enum CertificateIncludeOption
	{
		LeaveExisting = -1,
		None = 0,
		ExcludeRoot = 1,
		EndCertificateOnly = 2,
		WholeChain = 3
	}
}
