/*
 * Finder contract that returns a CertificateChain for a subject identifier, with an additional
 * store supplied.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	public interface ICertificateFinder
	{
		Rebex.Security.Certificates.CertificateChain Find(SubjectIdentifier subjectIdentifier, Rebex.Security.Certificates.CertificateStore additionalStore);
	}
}
