namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// GeneralName kinds (RFC 5280); each value is the name's context tag number.
	/// </summary>
	internal enum GeneralNameType
	{
		/// <summary>dNSName [2]</summary>
		B = 2,
		/// <summary>uniformResourceIdentifier [6]</summary>
		C = 6
	}
}
