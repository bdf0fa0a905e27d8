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
	internal class Pkcs5v1PbeParamWrapper : Asn1.IEncodable
	{
		private readonly OctetStringWrapper _salt = new OctetStringWrapper();
		private readonly IntegerWrapper _iterations = new IntegerWrapper();
		/// <summary>
		/// _iterations is never null, so this flag is the only record that the element was decoded.
		/// </summary>
		private bool _iterationsFound = false;

		public Pkcs5v1PbeParamWrapper()
		{
		}

		public Pkcs5v1PbeParamWrapper(byte[] salt, int iterations)
		{
			// These readonly fields may be reassigned here, replacing the empty wrappers from the
			// initializers.
			_salt = new OctetStringWrapper(salt);
			_iterations = new IntegerWrapper(iterations);
		}

		public byte[] GetSalt()
		{
			// Returns a copy, so callers cannot change the stored salt.
			return (byte[])_salt.Value.Clone();
		}

		public int Iterations
		{
			get { return _iterations.ToInt32(); }
		}

		#region Asn1.IEncodable members

		void Asn1.IEncodable.OnBeginDecode(Asn1Type type, bool isImplicit, int tag)
		{
			Asn1.Parser.ExpectType(Asn1Type.Sequence, type, isImplicit);
		}

		Asn1.IEncodable Asn1.IEncodable.OnNested(Asn1Type type, bool isImplicit, int tag)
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

		void Asn1.IEncodable.OnValue(byte[] value, int start, int end)
		{
		}

		void Asn1.IEncodable.OnEndDecode()
		{
			// Only the iteration count is required. A missing salt leaves the default wrapper in
			// place.
			if (!_iterationsFound)
				throw new CryptographicException("Invalid PBEParameter.");
		}

		void Asn1.IEncodable.OnEncode(Asn1.Encoder writer)
		{
			writer.WriteSequence(new Asn1.IEncodable[] { _salt, _iterations });
		}
		#endregion
	}
}
