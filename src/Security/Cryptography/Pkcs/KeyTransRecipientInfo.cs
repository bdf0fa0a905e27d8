using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// A recipient whose content-encryption key is encrypted with its public key (RFC 5652,
	/// section 6.2.1):
	/// <code>
	/// KeyTransRecipientInfo ::= SEQUENCE {
	///   version CMSVersion,
	///   rid RecipientIdentifier,
	///   keyEncryptionAlgorithm KeyEncryptionAlgorithmIdentifier,
	///   encryptedKey EncryptedKey }
	/// RecipientIdentifier ::= CHOICE {
	///   issuerAndSerialNumber IssuerAndSerialNumber,
	///   subjectKeyIdentifier [0] SubjectKeyIdentifier }
	/// </code>
	/// </summary>
	public class KeyTransRecipientInfo : RecipientInfo, IAsn1Node
	{
		private Asn1Integer _version;
		private SubjectIdentifier _recipient;
		private AlgorithmIdentifier _keyEncryptionAlgorithm;
		private Asn1OctetString _encryptedKey;

		internal KeyTransRecipientInfo()
		{
		}

		internal SubjectIdentifier RecipientIdentifier
		{
			get { return _recipient; }
		}

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		/// <summary>
		/// The fields come in order; the recipient identifier is the first one after the version,
		/// tagged [0] or not.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			if (index == 0)
				return _version = new Asn1Integer();
			if (_recipient == null)
			{
				_recipient = new SubjectIdentifier(index == 0x10000 ? SubjectIdentifierType.SubjectKeyIdentifier : SubjectIdentifierType.IssuerAndSerialNumber);
				return _recipient.GetCMSObject();
			}
			if (_keyEncryptionAlgorithm == null)
				return _keyEncryptionAlgorithm = new AlgorithmIdentifier();
			if (_encryptedKey == null)
				return _encryptedKey = new Asn1OctetString();
			return null;
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (_version == null || _recipient == null || _keyEncryptionAlgorithm == null || _encryptedKey == null)
				throw new CryptographicException("Invalid key transport recipient info.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			writer.N(_version, _recipient.GetCMSObject(), _keyEncryptionAlgorithm, _encryptedKey);
		}
	}
}
