using System;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// An X.500 distinguished name, kept in its DER encoding.
	/// </summary>
	public class DistinguishedName
	{
		private readonly byte[] _encoded;

		/// <summary>
		/// Initializes a new instance from the DER encoding of a Name.
		/// </summary>
		/// <exception cref="System.Security.Cryptography.CryptographicException"><paramref name="encoded"/> is not a valid Name.</exception>
		public DistinguishedName(byte[] encoded)
		{
			if (encoded == null)
				throw new ArgumentNullException("encoded");

			BerReader.T(new RdnSequence(), encoded);
			_encoded = (byte[])encoded.Clone();
		}

		/// <summary>
		/// Gets the DER encoding.
		/// </summary>
		public byte[] ToArray()
		{
			return (byte[])_encoded.Clone();
		}

		/// <summary>
		/// Gives the name as text, the last RDN first: "CN=name, O=organization".
		/// </summary>
		public override string ToString()
		{
			return DistinguishedNameFormatter.Format(_encoded);
		}

		internal DistinguishedName C()
		{
			return new DistinguishedName(_encoded);
		}
	}
}
