namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Options of <see cref="CertificateStore.FindCertificates(DistinguishedName, byte[], CertificateFindOptions)"/>.
	/// </summary>
	public enum CertificateFindOptions
	{
		None = 0
	}
}
