namespace Rebex.Security.Cryptography.Pkcs
{
	using System.Security.Cryptography;
	using Rebex;

	/// <summary>
	/// Represents PBES2 parameters.
	/// </summary>
	/// <code>
	/// PBES2-params ::= SEQUENCE {
	///    keyDerivationFunc AlgorithmIdentifier {{PBES2-KDFs}},
	///    encryptionScheme AlgorithmIdentifier {{PBES2-Encs}} }
	/// </code>
	internal class Pbes2ParametersWrapper : Asn1.IEncodable
	{
		AlgorithmIdentifier _keyDerivationFunction;
		AlgorithmIdentifier _encryptionScheme;

		/// <summary>
		/// Used for decoding; OnNested fills both fields.
		/// </summary>
		public Pbes2ParametersWrapper()
		{
		}

		public Pbes2ParametersWrapper(AlgorithmIdentifier keyDerivationFunction, AlgorithmIdentifier encryptionScheme)
		{
			_keyDerivationFunction = keyDerivationFunction;
			_encryptionScheme = encryptionScheme;
		}

		/// <summary>
		/// Gets the key derivation algorithm identifier.
		/// </summary>
		public AlgorithmIdentifier KeyDerivationFunction
		{
			get { return _keyDerivationFunction; }
		}

		public AlgorithmIdentifier EncryptionScheme
		{
			get { return _encryptionScheme; }
		}

		void Asn1.IEncodable.OnBeginDecode(Asn1Type type, bool isImplicit, int tag)
		{
			Asn1.Parser.ExpectType(Asn1Type.Sequence, type, isImplicit);
		}

		Asn1.IEncodable Asn1.IEncodable.OnNested(Asn1Type type, bool isImplicit, int tag)
		{
			// A new AlgorithmIdentifier is stored before the parser fills it. This leaves the
			// field set whenever its element was seen.
			switch (tag)
			{
				case 0:
					return _keyDerivationFunction = new AlgorithmIdentifier();
				case 1:
					return _encryptionScheme = new AlgorithmIdentifier();
				default:
					return null;
			}
		}

		void Asn1.IEncodable.OnValue(byte[] value, int start, int end)
		{
		}

		/// <summary>
		/// Both elements are required; either one missing makes decoding fail.
		/// </summary>
		void Asn1.IEncodable.OnEndDecode()
		{
			if (_keyDerivationFunction == null)
				throw new CryptographicException("Key derivation algorithm not found in PBES2Parameters.");

			if (_encryptionScheme == null)
				throw new CryptographicException("Key encryption algorithm not found in PBES2Parameters.");
		}

		void Asn1.IEncodable.OnEncode(Asn1.Encoder writer)
		{
			// Written in schema order: key derivation function, then encryption scheme.
			writer.WriteSequence(new Asn1.IEncodable[] { _keyDerivationFunction, _encryptionScheme });
		}
	}
}
