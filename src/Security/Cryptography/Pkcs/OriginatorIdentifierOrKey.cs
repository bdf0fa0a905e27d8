using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Allows an originator to provide another identifier for the sender's
	/// static public key (e.g., certificates or, in the case of key agreement,
	/// an originator public key).
	/// </summary>
	/// <remarks>
	/// Specified in RFC #3852 (Cryptographic Message Syntax)
	/// </remarks>
	internal class OriginatorIdentifierOrKey : IAsn1Node
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="OriginatorIdentifierOrKey"/> class.
		/// </summary>
		public OriginatorIdentifierOrKey()
		{
		}

		/// <summary>
		/// Creates SubjectIdentifier.
		/// </summary>
		/// <returns>The subject identifier, or null when none is present.</returns>
		public SubjectIdentifier ToSubjectIdentifier()
		{
			// The checks run in a fixed order: issuer and serial number, then key identifier, then
			// public key. Null means the tag named no known alternative.
			if (this._issuerSerial != null)
				return new SubjectIdentifier(this._issuerSerial);

			if (_keyIdentifier != null)
				return new SubjectIdentifier(_keyIdentifier);

			if (this._publicKey != null)
				return new SubjectIdentifier(this._publicKey);

			return null;
		}

		void IAsn1Node.UH(Asn1Type type, bool constructed, int tag)
		{
			// tag is always explicit
			BerReader.V(Asn1Type.Tagged, type, constructed);

			// switch inner type
			switch (tag)
			{
				// IssuerAndSerialNumber
				case 0:
					// A plain tag 0 is decoded as IssuerAndSerialNumber directly, with no wrapper.
					this._element = this._issuerSerial = new IssuerAndSerialNumber();
					break;
				// SubjectKeyIdentifier
				case 0x10000:
					this._keyIdentifier = new Asn1OctetString();
					this._element = new ImplicitTaggedNode(_keyIdentifier, 0, Asn1Type.OctetString);
					break;
				// OriginatorPublicKey
				case 0x10001:
					this._publicKey = new OriginatorPublicKey();
					this._element = new ImplicitTaggedNode(_publicKey, 1, Asn1Type.Sequence);
					break;
				default:
					// For an unknown alternative, Asn1DiscardNode.Instance takes the content, and ToSubjectIdentifier
					// then returns null.
					this._element = Asn1DiscardNode.Instance;
					break;
			}
			// The header is passed on so that the chosen element checks its own type.
			this._element.UH(type, constructed, tag);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
		{
			// _element is set only by UH, so children arriving before a header are dropped.
			if (this._element != null)
				return this._element.VH(type, constructed, tag);

			return null;
		}

		void IAsn1Node.WH(byte[] data, int offset, int length)
		{
			if (this._element != null)
				this._element.WH(data, offset, length);
		}

		void IAsn1Node.XH()
		{
			if (this._element != null)
				this._element.XH();
		}

		void IAsn1Node.YH(DerWriter acceptor)
		{
			// No null check here, so encoding needs UH to have run first.
			this._element.YH(acceptor);
		}

		private IssuerAndSerialNumber _issuerSerial;
		private Asn1OctetString _keyIdentifier;
		private OriginatorPublicKey _publicKey;
		private IAsn1Node _element;
	}
}
