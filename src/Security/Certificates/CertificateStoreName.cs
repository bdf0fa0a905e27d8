namespace Rebex.Security.Certificates
{
	/// <summary>
	/// The current user's certificate stores; the values are those of StoreName.
	/// </summary>
	public enum CertificateStoreName
	{
		AddressBook = 1,
		My = 5,
		TrustedPeople = 7
	}
}
