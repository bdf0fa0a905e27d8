namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// This is mainly here so that we don't have to implement CHOICE inside the SubjectIdentifier class, but use it instead.
	/// No other purpose.
	/// </summary>
	internal class SubjectIdentifierChoice
	{
		private IssuerAndSerialNumber _issuerSerial;
		private Asn1OctetString _keyIdentifier;
		private IAsn1Node _element;

		public SubjectIdentifierChoice(IssuerAndSerialNumber issuerSerial)
		{
			this._issuerSerial = issuerSerial;
			// The issuer and serial number are carried under context tag 0, and a key identifier
			// under context tag 2.
			this._element = new ImplicitTaggedNode(this._issuerSerial, 0, Asn1Type.Sequence); // IssuerAndSerialNumber is a SEQUENCE in BER encoding
		}

		public SubjectIdentifierChoice(Asn1OctetString keyIdentifier)
		{
			this._keyIdentifier = keyIdentifier;
			this._element = new ImplicitTaggedNode(this._keyIdentifier, 2, Asn1Type.OctetString);
		}

		/// <summary>
		/// Decoding constructor. 0x10000 selects the issuer and serial number, and 0x10002 the key
		/// identifier. Any other tag leaves both null, so ToSubjectIdentifier returns null.
		/// </summary>
		public SubjectIdentifierChoice(int tag)
		{
			switch (tag)
			{
				case 0x10000:
					this._issuerSerial = new IssuerAndSerialNumber();
					this._element = new ImplicitTaggedNode(this._issuerSerial, 0, Asn1Type.Sequence); // IssuerAndSerialNumber is a SEQUENCE in BER encoding
					return;
				case 0x10002:
					this._keyIdentifier = new Asn1OctetString();
					this._element = new ImplicitTaggedNode(this._keyIdentifier, 2, Asn1Type.OctetString);
					return;
				default:
					this._element = Asn1DiscardNode.Instance;
					return;
			}
		}

		public SubjectIdentifier ToSubjectIdentifier()
		{
			// Each constructor sets at most one alternative, so the order of these checks only
			// matters if both were set.
			if (this._issuerSerial != null)
				return new SubjectIdentifier(this._issuerSerial);

			if (this._keyIdentifier != null)
				return new SubjectIdentifier(this._keyIdentifier);

			return null;
		}

		public IAsn1Node GetElement()
		{
			return this._element;
		}
	}
}
