/*
 * Holds the key derivation and encryption scheme algorithm identifiers of a PBES2 parameter block.
 * They are either supplied by the constructor for encoding or filled in one child at a time
 * through the IAsn1Node callbacks when decoding. VH creates a fresh AlgorithmIdentifier for tag 0
 * or 1, stores it and hands it back to be populated. XH then rejects the result if either
 * identifier was never created, and YH passes both identifiers to the writer.
 */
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
	internal class Pbes2ParametersWrapper : IAsn1Node
	{
		AlgorithmIdentifier _keyDerivationFunction;
		AlgorithmIdentifier _encryptionScheme;

		/// <summary>
		/// Used for decoding; VH fills both fields.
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

		void IAsn1Node.UH(Asn1Type type, bool isImplicit, int tag)
		{
			BerReader.V(Asn1Type.Sequence, type, isImplicit);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int tag)
		{
			// Only tags 0 and 1 are recognized; any other tag gets null and no field changes.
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

		void IAsn1Node.WH(byte[] value, int start, int end)
		{
		}

		void IAsn1Node.XH()
		{
			if (_keyDerivationFunction == null)
				throw new CryptographicException("Key derivation algorithm not found in PBES2Parameters.");

			if (_encryptionScheme == null)
				throw new CryptographicException("Key encryption algorithm not found in PBES2Parameters.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			// The order matches the SEQUENCE, with the key derivation function before the
			// encryption scheme.
			writer.N(new IAsn1Node[] { _keyDerivationFunction, _encryptionScheme });
		}
	}
}
