/*
 * Keeps the salt and iteration count of a PKCS#5 v1 PBE parameter, exposed to callers as a salt
 * copy and an int. The values move to and from ASN.1 through the IAsn1Node callbacks. VH returns
 * the preallocated salt or integer node for tag 0 or 1, XH checks the result, and YH passes salt
 * then iterations to the writer.
 */
using System.Security.Cryptography;

using Rebex;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// A data structure used as the AlgorithmIdentifier.parameters field in
	/// PKCS#5 v1 PBE algorithm identifiers.
	///
	/// <pre>
	/// PBEParameter ::=
	///    SEQUENCE {
	///        salt OCTET STRING (SIZE(8)),
	///        iterationCount INTEGER
	///    }
	/// </pre>
	/// </summary>
	internal class Pkcs5v1PbeParamWrapper : IAsn1Node
	{
		private readonly Asn1OctetString _salt = new Asn1OctetString();
		private readonly Asn1Integer _iterations = new Asn1Integer();
		/// <summary>
		/// Set only when VH hands out the iteration node; the salt has no such flag, so XH checks
		/// only the iteration count.
		/// </summary>
		private bool _iterationsFound = false;

		public Pkcs5v1PbeParamWrapper()
		{
		}

		public Pkcs5v1PbeParamWrapper(byte[] salt, int iterations)
		{
			_salt = new Asn1OctetString(salt);
			_iterations = new Asn1Integer(iterations);
		}

		public byte[] GetSalt()
		{
			// Returns a copy, so callers cannot alter the stored salt bytes.
			return (byte[])_salt.Contents.Clone();
		}

		public int Iterations
		{
			get { return _iterations.ToInt32(); }
		}

		#region IAsn1Node members

		void IAsn1Node.UH(Asn1Type type, bool isImplicit, int tag)
		{
			BerReader.V(Asn1Type.Sequence, type, isImplicit);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int tag)
		{
			switch (tag)
			{
				case 0: return _salt;
				case 1:
					_iterationsFound = true;
					return _iterations;
				default: return null;
			}
		}

		void IAsn1Node.WH(byte[] value, int start, int end)
		{
		}

		void IAsn1Node.XH()
		{
			if (!_iterationsFound)
				throw new CryptographicException("Invalid PBEParameter.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			writer.N(new IAsn1Node[] { _salt, _iterations });
		}
		#endregion
	}
}
