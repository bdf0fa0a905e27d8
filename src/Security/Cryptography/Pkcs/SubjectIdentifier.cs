using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Identifies a certificate in a CMS message: by its issuer and serial number, by its subject
	/// key identifier, or (for a key agreement originator) by a public key.
	/// </summary>
	public class SubjectIdentifier
	{
		private readonly SubjectIdentifierType _type;
		private readonly IssuerAndSerialNumber _issuerSerial;
		private readonly Asn1OctetString _keyIdentifier;
		private readonly OriginatorPublicKey _publicKey;

		/// <summary>
		/// An empty identifier of the type, to be filled by parsing <see cref="GetCMSObject"/>.
		/// </summary>
		internal SubjectIdentifier(SubjectIdentifierType type)
		{
			_type = type;
			switch (type)
			{
				case SubjectIdentifierType.IssuerAndSerialNumber: _issuerSerial = new IssuerAndSerialNumber(); break;
				case SubjectIdentifierType.SubjectKeyIdentifier: _keyIdentifier = new Asn1OctetString(); break;
				case SubjectIdentifierType.PublicKey: _publicKey = new OriginatorPublicKey(); break;
				default: throw ExceptionTools.CreateArgumentOutOfRangeException("type", type, "Unsupported subject identifier type.");
			}
		}

		internal SubjectIdentifier(IssuerAndSerialNumber issuerSerial)
		{
			_type = SubjectIdentifierType.IssuerAndSerialNumber;
			_issuerSerial = issuerSerial;
		}

		internal SubjectIdentifier(Asn1OctetString keyIdentifier)
		{
			_type = SubjectIdentifierType.SubjectKeyIdentifier;
			_keyIdentifier = keyIdentifier;
		}

		internal SubjectIdentifier(OriginatorPublicKey publicKey)
		{
			_type = SubjectIdentifierType.PublicKey;
			_publicKey = publicKey;
		}

		public SubjectIdentifierType Type
		{
			get { return _type; }
		}

		/// <summary>
		/// The issuer, or null when the certificate is not identified by its issuer.
		/// </summary>
		public DistinguishedName Issuer
		{
			get { return _issuerSerial == null ? null : _issuerSerial.Issuer; }
		}

		/// <summary>
		/// The serial number, or null when the certificate is not identified by its issuer.
		/// </summary>
		public byte[] SerialNumber
		{
			get { return _issuerSerial == null ? null : _issuerSerial.SerialNumber; }
		}

		/// <summary>
		/// The subject key identifier, or null when the certificate is identified otherwise.
		/// </summary>
		public byte[] SubjectKeyIdentifier
		{
			get { return _keyIdentifier == null ? null : _keyIdentifier.Contents; }
		}

		/// <summary>
		/// The identifier's CMS encoding: the IssuerAndSerialNumber SEQUENCE, the key identifier as
		/// [0] IMPLICIT OCTET STRING, or the originator key as [1] IMPLICIT SEQUENCE.
		/// </summary>
		internal IAsn1Node GetCMSObject()
		{
			switch (_type)
			{
				case SubjectIdentifierType.IssuerAndSerialNumber: return _issuerSerial;
				case SubjectIdentifierType.SubjectKeyIdentifier: return new ImplicitTaggedNode(_keyIdentifier, 0, Asn1Type.OctetString);
				default: return new ImplicitTaggedNode(_publicKey, 1, Asn1Type.Sequence);
			}
		}
	}
}
