namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Options of <see cref="CertificateChain.Validate"/>; None checks everything.
	/// </summary>
	public enum ValidationOptions
	{
		None = 0
	}
}
