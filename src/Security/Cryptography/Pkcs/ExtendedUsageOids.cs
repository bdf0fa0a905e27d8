namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary> Extended usage object identifier specified values.</summary>
	/// <seealso href="http://www.ietf.org/rfc/rfc2459.txt"> RFC 2459, Section 4.2.1.13</seealso>
	public sealed class ExtendedUsageOids
	{
		private ExtendedUsageOids() { }

		/// <summary>Object uses the certificate for unspecific purposes. </summary>
		/// <remarks>Equals <c>"2.5.29.37.0"</c>.</remarks>
		public const string AnyPurpose = "2.5.29.37.0";

		/// <summary>Object uses the certificate as identification of a server to a client.</summary>
		/// <remarks>Equals <c>"1.3.6.1.5.5.7.3.1"</c>.</remarks>
		public const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";

		/// <summary>Object uses the certificate as identification of a client to a server.</summary>
		/// <remarks>Equals <c>"1.3.6.1.5.5.7.3.2"</c>.</remarks>
		public const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";

		/// <summary>Object uses the certificate to sign code.</summary>
		/// <remarks>Equals <c>"1.3.6.1.5.5.7.3.3"</c>.</remarks>
		public const string CodeSigning = "1.3.6.1.5.5.7.3.3";

		/// <summary>Object uses the certificate for secure email.</summary>
		/// <remarks>Equals <c>"1.3.6.1.5.5.7.3.4"</c>.</remarks>
		public const string EmailProtection = "1.3.6.1.5.5.7.3.4";

		/// <summary>Object uses the certificate for marking data with the time.</summary>
		/// <remarks>Equals <c>"1.3.6.1.5.5.7.3.8"</c>.</remarks>
		public const string TimeStamping = "1.3.6.1.5.5.7.3.8";

		/// <summary>Object uses the certificate for signing OCSP messages.</summary>
		/// <remarks>Equals <c>"1.3.6.1.5.5.7.3.9"</c>.</remarks>
		public const string OcspSigning = "1.3.6.1.5.5.7.3.9";
	}
}
