/*
 * Classifies DER key blobs by shape. While parsing it records only the ASN.1 types of the outer
 * sequence's first four elements and how many elements there are. CheckStructure then matches that
 * shape against known key layouts. Its VH returns null for each element and YH writes nothing, so
 * instances serve only this check.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	using Rebex.Security.Certificates;

	// this is a simple mock-up used for checking recognized formats
	internal class PrivateKeyInfoMock : IAsn1Node
	{
		/// <summary>
		/// One more than the last index seen, which equals the element count when indices arrive in
		/// order.
		/// </summary>
		private int _tagCounter;
		private readonly Asn1Type[] _tags = new Asn1Type[4];
		public PrivateKeyInfoMock()
		{
		}
		public static bool CheckStructure(byte[] data, int length, out PrivateKeyInfo.BlobContentType contents, out KeyAlgorithm algo, out string format)
		{
			// instantiate a parser to check the format
			PrivateKeyInfoMock pki = new PrivateKeyInfoMock();
			BerReader.T(pki, data, 0, length);
			format = null;
			algo = KeyAlgorithm.Unsupported;
			contents = PrivateKeyInfo.BlobContentType.PublicKey;

			// EncryptedPrivateKeyInfo or SubjectPublicKeyInfo
			if (pki._tags[0] != Asn1Type.Integer)
			{
				// Two elements with an octet string second are taken as encrypted PKCS #8, and
				// with a bit string second as a public key. In both cases the algorithm stays
				// Unsupported.
				if (pki._tagCounter == 2)
				{
					if ((pki._tags[1] == Asn1Type.OctetString))
					{
						contents = PrivateKeyInfo.BlobContentType.EncryptedPkcs8;
						algo = KeyAlgorithm.Unsupported;
						return true;
					}
					if ((pki._tags[1] == Asn1Type.BitString))
					{
						contents = PrivateKeyInfo.BlobContentType.PublicKey;
						algo = KeyAlgorithm.Unsupported;
						return true;
					}
				}
			}
			// RSA or DSA private key, or PrivateKeyInfo
			else if (pki._tagCounter >= 3)
			{
				if (pki._tags[1] == Asn1Type.Integer)
				{
					if (pki._tags[2] != Asn1Type.Integer)
						return false;

					format = "";
					contents = PrivateKeyInfo.BlobContentType.RawPrivateKey;
					if (pki._tagCounter == 6)
					{
						algo = KeyAlgorithm.DSA;
						return true;
					}
					if (pki._tagCounter >= 9)
					{
						algo = KeyAlgorithm.RSA;
						return true;
					}
				}
				else if ((pki._tags[2] == Asn1Type.OctetString))
				{
					contents = PrivateKeyInfo.BlobContentType.Pkcs8;
					algo = KeyAlgorithm.Unsupported;
					return true;
				}
			}
			
			return false;
		}

		void IAsn1Node.UH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			BerReader.V(Asn1Type.Sequence, tagClass, isConstructed);
		}
		IAsn1Node IAsn1Node.VH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			// Indices past 3 still update the count, but their types are not stored because the
			// array holds four.
			this._tagCounter = tagNumber + 1;
			if (tagNumber < 4)
				this._tags[tagNumber] = tagClass;
			return null;
		}
		void IAsn1Node.WH(byte[] node, int offset, int size)
		{
		}

		void IAsn1Node.XH()
		{
		}

		public void YH(DerWriter writer)
		{
			// write not supported
		}
	}
}
