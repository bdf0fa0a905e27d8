using System.Collections;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Recipients that share a content-encryption key agreed with the originator's key (RFC 5652,
	/// section 6.2.2). It comes as the [1] alternative of RecipientInfo, so its SEQUENCE tag is
	/// [1] when it is parsed:
	/// <code>
	/// KeyAgreeRecipientInfo ::= SEQUENCE {
	///   version CMSVersion,  -- always set to 3
	///   originator [0] EXPLICIT OriginatorIdentifierOrKey,
	///   ukm [1] EXPLICIT UserKeyingMaterial OPTIONAL,
	///   keyEncryptionAlgorithm KeyEncryptionAlgorithmIdentifier,
	///   recipientEncryptedKeys RecipientEncryptedKeys }
	/// </code>
	/// </summary>
	public class KeyAgreeRecipientInfo : RecipientInfo, IAsn1Node
	{
		private Asn1Integer _version;
		private OriginatorIdentifierOrKey _originator;
		private Asn1OctetString _userKeyingMaterial;
		private AlgorithmIdentifier _keyEncryptionAlgorithm;
		private RecipientEncryptedKeyCollection _recipientEncryptedKeys;

		internal KeyAgreeRecipientInfo()
		{
		}

		internal RecipientEncryptedKeyCollection RecipientEncryptedKeys
		{
			get { return _recipientEncryptedKeys; }
		}

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Tagged, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0: return _version = new Asn1Integer();
				case 0x10000: return new ExplicitTaggedNode(_originator = new OriginatorIdentifierOrKey(), 0);
				case 0x10001: return new ExplicitTaggedNode(_userKeyingMaterial = new Asn1OctetString(), 1);
				case 1: return _keyEncryptionAlgorithm = new AlgorithmIdentifier();
				case 2: return _recipientEncryptedKeys = new RecipientEncryptedKeyCollection();
				default: return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (_version == null || _originator == null || _keyEncryptionAlgorithm == null || _recipientEncryptedKeys == null)
				throw new CryptographicException("Invalid key agreement recipient info.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			ArrayList items = new ArrayList();
			items.Add(_version);
			items.Add(new ExplicitTaggedNode(_originator, 0));
			if (_userKeyingMaterial != null)
				items.Add(new ExplicitTaggedNode(_userKeyingMaterial, 1));
			items.Add(_keyEncryptionAlgorithm);
			items.Add(_recipientEncryptedKeys);
			writer.O(Asn1Type.Sequence, items);
		}
	}
}
