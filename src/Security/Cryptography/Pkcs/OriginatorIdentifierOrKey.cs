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
	internal class OriginatorIdentifierOrKey : UB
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

		void UB.UH(Asn1Type type, bool constructed, int tag)
		{
			// tag is always explicit
			EC.V(Asn1Type.Tagged, type, constructed);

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
					this._element = new WB(_keyIdentifier, 0, Asn1Type.OctetString);
					break;
				// OriginatorPublicKey
				case 0x10001:
					this._publicKey = new OriginatorPublicKey();
					this._element = new WB(_publicKey, 1, Asn1Type.Sequence);
					break;
				default:
					// For an unknown alternative, AC.Instance takes the content, and ToSubjectIdentifier
					// then returns null.
					this._element = AC.Instance;
					break;
			}
			// The header is passed on so that the chosen element checks its own type.
			this._element.UH(type, constructed, tag);
		}

		UB UB.VH(Asn1Type type, bool constructed, int tag)
		{
			// _element is set only by UH, so children arriving before a header are dropped.
			if (this._element != null)
				return this._element.VH(type, constructed, tag);

			return null;
		}

		void UB.WH(byte[] data, int offset, int length)
		{
			if (this._element != null)
				this._element.WH(data, offset, length);
		}

		void UB.XH()
		{
			if (this._element != null)
				this._element.XH();
		}

		void UB.YH(FC acceptor)
		{
			// No null check here, so encoding needs UH to have run first.
			this._element.YH(acceptor);
		}

		private IssuerAndSerialNumber _issuerSerial;
		private Asn1OctetString _keyIdentifier;
		private OriginatorPublicKey _publicKey;
		private UB _element;
	}
}
