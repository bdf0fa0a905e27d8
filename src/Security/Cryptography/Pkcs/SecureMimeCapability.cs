/*
 * Represents one S/MIME capability as an ASN.1 SEQUENCE of an object identifier and optional raw
 * parameter data. It is built either from an OID with encoded parameter bytes, or filled while
 * decoding through the IAsn1Node callbacks. In that order, UH passes the outer tag to BerReader.V
 * against SEQUENCE, VH creates child nodes by position, and XH checks that an identifier was read.
 * YH writes the sequence back out with one or two elements.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;
using Rebex;
using Rebex.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
namespace Rebex.Security.Cryptography.Pkcs {
public class SecureMimeCapability : IAsn1Node {
	private ObjectIdentifierAsn1Type identifier;

	private Asn1RawNode parameterData;

	internal SecureMimeCapability() {
	}

	public SecureMimeCapability(ObjectIdentifier oid) : this(oid, (byte[])null) {
	}

	public SecureMimeCapability(ObjectIdentifier oid, byte[] parameters) {
		identifier = new ObjectIdentifierAsn1Type(oid);
		if (parameters != null) {
			Asn1RawNode data = new Asn1RawNode();
			// The bytes are read through BerReader.T into a raw node, which YH later writes back
			// as the second sequence element.
			BerReader.T(data, parameters);
			this.parameterData = data;
		}
	}

	public ObjectIdentifier Oid {
		get {
			return identifier.Oid;
		}
	}

	public byte[] Parameters {
		get {
			if (this.parameterData == null) {
				return null;
			}
			return this.parameterData.Value;
		}
	}

	/// <summary>
	/// The identifier reference is shared with the copy. The parameter data is copied through its
	/// own Clone.
	/// </summary>
	internal SecureMimeCapability PI() {
		SecureMimeCapability copy = new SecureMimeCapability();
		copy.identifier = identifier;
		if (this.parameterData != null) {
			copy.parameterData = this.parameterData.Clone();
		}
		return copy;
	}

	void IAsn1Node.UH(Asn1Type type, bool constructed, int index) {
		BerReader.V(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index) {
		int position = index;
		switch (position) {
		// Children are matched by position only: the first element becomes the OID and the second
		// the parameters; any further element gets no node.
		case 0:
			identifier = new ObjectIdentifierAsn1Type();
			return identifier;
		case 1:
			this.parameterData = new Asn1RawNode();
			return this.parameterData;
		default:
			return null;
		}
	}

	void IAsn1Node.WH(byte[] buffer, int offset, int count) {
	}

	void IAsn1Node.XH() {
		// Only the identifier is required, since the parameters are optional and may stay null.
		if (identifier == null) {
			throw new CryptographicException("S/MIME capability does not contain an identifier.");
		}
	}

	void IAsn1Node.YH(DerWriter writer) {
		IAsn1Node[] single;
		// Without parameters the encoding is a one-element sequence rather than carrying an empty
		// second field.
		if (this.parameterData == null) {
			DerWriter output = writer;
			single = new IAsn1Node[1];
			single[0] = identifier;
			output.N(single);
			return;
		}
		DerWriter target = writer;
		IAsn1Node[] items = new IAsn1Node[2];
		items[0] = identifier;
		items[1] = this.parameterData;
		target.N(items);
	}
}
}
