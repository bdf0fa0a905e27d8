using System.Collections;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// An enveloped CMS message (RFC 5652, section 6.1). The originator info and the unprotected
	/// attributes are kept as they were encoded.
	/// <code>
	/// EnvelopedData ::= SEQUENCE {
	///   version CMSVersion,
	///   originatorInfo [0] IMPLICIT OriginatorInfo OPTIONAL,
	///   recipientInfos RecipientInfos,
	///   encryptedContentInfo EncryptedContentInfo,
	///   unprotectedAttrs [1] IMPLICIT UnprotectedAttributes OPTIONAL }
	/// </code>
	/// </summary>
	public class EnvelopedData : IAsn1Node
	{
		private Asn1Integer _version;
		private Asn1RawNode _originatorInfo;
		private readonly RecipientInfoCollection _recipientInfos;
		private EncryptedContentInfo _encryptedContentInfo;
		private Asn1RawNode _unprotectedAttributes;

		internal EnvelopedData()
		{
			_recipientInfos = new RecipientInfoCollection(this);
		}

		internal RecipientInfoCollection RecipientInfos
		{
			get { return _recipientInfos; }
		}

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0: return _version = new Asn1Integer();
				case 0x10000: return _originatorInfo = new Asn1RawNode();
				case 1: return _recipientInfos;
				case 2: return _encryptedContentInfo = new EncryptedContentInfo();
				case 0x10001: return _unprotectedAttributes = new Asn1RawNode();
				default: return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (_version == null || _encryptedContentInfo == null)
				throw new CryptographicException("Invalid enveloped data.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			ArrayList items = new ArrayList();
			items.Add(_version);
			if (_originatorInfo != null)
				items.Add(_originatorInfo);
			items.Add(_recipientInfos);
			items.Add(_encryptedContentInfo);
			if (_unprotectedAttributes != null)
				items.Add(_unprotectedAttributes);
			writer.O(Asn1Type.Sequence, items);
		}
	}
}
