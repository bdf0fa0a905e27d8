using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Originator and public key.
	/// </summary>
	internal class OriginatorPublicKey : IAsn1Node
	{

		/// <summary>
		/// Initializes a new instance of the OriginatorPublicKey class.
		/// </summary>
		public OriginatorPublicKey()
		{
		}

		/// <summary>
		/// Gets the algorithm.
		/// </summary>
		/// <value>The algorithm.</value>
		public AlgorithmIdentifier Algorithm { get { return _algorithm; } }

		/// <summary>
		/// Gets the public key.
		/// </summary>
		/// <value>The public key.</value>
		public byte[] PublicKey { get { return _publicKey.Value; } }

		/// <summary>
		/// Both stay null until decoding fills them. PublicKey reads _publicKey without a check.
		/// </summary>
		private AlgorithmIdentifier _algorithm;
		private Asn1RawNode _publicKey;

		void IAsn1Node.UH(Asn1Type type, bool constructed, int tag)
		{
			// OriginatorPublicKey is a SEQUENCE in BER encoding
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		/// <summary>
		/// The algorithm is expected under tag 0 and the key under tag 1. Any other child returns
		/// null.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
		{
			switch (tag)
			{
				case 0:
					return _algorithm = new AlgorithmIdentifier();
				case 1:
					return _publicKey = new Asn1RawNode();
				default:
					return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int length)
		{
			// no simple value
		}

		/// <summary>
		/// Runs when decoding ends. A sequence lacking either part fails here.
		/// </summary>
		void IAsn1Node.XH()
		{
			// we need algorithm identifier
			if (_algorithm == null)
				throw new CryptographicException("Originator identifier does not contain an algorithm.");

			// we need public key
			if (_publicKey == null)
				throw new CryptographicException("Originator identifier does not contain a public key.");
		}

		void IAsn1Node.YH(DerWriter acceptor)
		{
			// The algorithm is written before the key, the same order decoding expects.
			acceptor.O(Asn1Type.Sequence, _algorithm, _publicKey);
		}
	}
}
