using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Decides whether the peer's certificate chain is accepted; see <see cref="CertificateVerifier"/>.
	/// </summary>
	public interface ICertificateVerifier
	{
		/// <summary>
		/// Checks the peer's chain; commonName is the name the peer is expected to have.
		/// </summary>
		TlsCertificateAcceptance Verify(TlsSocket socket, string commonName, CertificateChain certificateChain);
	}
}
