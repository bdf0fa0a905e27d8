/*
 * Chain engine scope: CurrentUser, the zero default, or LocalMachine.
 */
namespace Rebex.Security.Certificates
{
	public enum CertificateChainEngine
	{
		CurrentUser = 0,
		LocalMachine = 1
	}
}
