using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;
using Rebex;
using Rebex.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
namespace Rebex.Security.Cryptography.Pkcs {
internal class DssSignatureBlob : IAsn1Node {
	Asn1Integer r;

	Asn1Integer s;

	public DssSignatureBlob() {
	}

	public DssSignatureBlob(byte[] signature) {
		// The raw form is r followed by s, each 20 bytes.
		if (signature.Length != 40) {
			throw new ArgumentException("Invalid signature.", "signature");
		}
		// Each value is unsigned and written in its minimal form: its leading zero bytes are
		// dropped, and a set high bit, which would read as negative, gets one zero byte in front.
		// For example, a first byte of 0x9A gives 21 bytes (00 9A followed by the other 19), and
		// a value starting 00 10 gives 19.
		byte[] rBytes = new byte[20];
		byte[] sBytes = new byte[20];
		Array.Copy(signature, 0, rBytes, 0, 20);
		Array.Copy(signature, 20, sBytes, 0, 20);
		r = new Asn1Integer(rBytes, false);
		s = new Asn1Integer(sBytes, false);
	}

	public byte[] NO() {
		byte[] rBytes = Asn1Integer.ToMinimalUnsigned(r.Contents, 20, 20);
		byte[] sBytes = Asn1Integer.ToMinimalUnsigned(s.Contents, 20, 20);
		byte[] result = new byte[40];
		Array.Copy(rBytes, 0, result, 0, 20);
		Array.Copy(sBytes, 0, result, 20, 20);
		return result;
	}

	void IAsn1Node.UH(Asn1Type type, bool constructed, int index) {
		BerReader.V(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index) {
		int position = index;
		switch (position) {
		case 0:
			r = new Asn1Integer();
			return r;
		case 1:
			s = new Asn1Integer();
			return s;
		default:
			return null;
		}
	}

	void IAsn1Node.WH(byte[] buffer, int offset, int count) {
	}

	/// <summary>
	/// Both values must have been decoded, or the signature is rejected.
	/// </summary>
	void IAsn1Node.XH() {
		if (r == null) {
			throw new CryptographicException("R value not found in DSS signature.");
		}
		if (s == null) {
			throw new CryptographicException("S value not found in DSS signature.");
		}
	}

	/// <summary>
	/// Encoded as a sequence with r first, then s.
	/// </summary>
	void IAsn1Node.YH(DerWriter writer) {
		DerWriter output = writer;
		IAsn1Node[] items = new IAsn1Node[2];
		items[0] = r;
		items[1] = s;
		output.N(items);
	}
}
}
