/*
 * Holds a DSA private key as the six-integer sequence version, P, Q, G, Y, X. The integers come
 * from parsing, from DSAParameters, or from an SSH key whose public fields and private value
 * arrive on two separate readers. GetKey turns them back into DSAParameters.
 * GetAlgorithmIdentifier and GetXValue supply the DSA algorithm identifier with its P, Q, G
 * parameters and the X value wrapped in an octet string.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	using System;
	using System.IO;
	using System.Security.Cryptography;

	internal class DssPrivateKeyBlob : IAsn1Node
	{
		private readonly Asn1Integer _version;
		private readonly Asn1Integer _valueP; // prime
		private readonly Asn1Integer _valueQ; // subprime
		private readonly Asn1Integer _valueG;
		private readonly Asn1Integer _valueY;
		private readonly Asn1Integer _valueX; // private 

		private bool _parsed;

		public DssPrivateKeyBlob()
		{
			this._version = new Asn1Integer();
			this._valueP = new Asn1Integer();
			this._valueQ = new Asn1Integer();
			this._valueG = new Asn1Integer();
			this._valueY = new Asn1Integer();
			this._valueX = new Asn1Integer();
		}

		/// <summary>
		/// Converts a SSH DSA key (public and private fields) to an ASN.1 <c>DsaPrivateKey</c> structure.
		/// </summary>
		internal DssPrivateKeyBlob(BinaryReader data, BinaryReader rest)
		{
			// Read length and head.
			byte[] keyLengthBytes = ReadNetworkBytes(data);

			// The first field must be the algorithm name; checking the length and the string
			// together rejects any other name.
			string head = EncodingTools.ASCII.GetString(keyLengthBytes, 0, keyLengthBytes.Length);
			if (keyLengthBytes.Length != "ssh-dss".Length || head != "ssh-dss")
				throw new CryptographicException("Invalid DSA private key.");

			// Read P, Q, G, Y
			byte[] prime = ReadNetworkBytes(data);
			byte[] subprime = ReadNetworkBytes(data);
			byte[] generator = ReadNetworkBytes(data);
			byte[] pubkey = ReadNetworkBytes(data);

			// Read leftover
			byte[] leftover = ReadNetworkBytes(rest);

			// Initialize values.
			this._version = new Asn1Integer(0);
			// The version is fixed at 0 because none is read from the SSH data; P, Q, G and Y come
			// from data and X from rest.
			this._valueP = new Asn1Integer(prime, false);
			this._valueQ = new Asn1Integer(subprime, false);
			this._valueG = new Asn1Integer(generator, false);
			this._valueY = new Asn1Integer(pubkey, false);
			this._valueX = new Asn1Integer(leftover, false);
		}

		internal DssPrivateKeyBlob(DSAParameters p)
		{
			this._version = new Asn1Integer(0);
			this._valueP = new Asn1Integer(p.P, false);
			this._valueQ = new Asn1Integer(p.Q, false);
			this._valueG = new Asn1Integer(p.G, false);
			this._valueY = new Asn1Integer(p.Y, false);
			this._valueX = new Asn1Integer(p.X, false);
		}

		/// <summary>
		/// Reads a 4-byte big-endian length, then that many bytes. On a little-endian host the
		/// length bytes are reversed first, so 00 00 00 07 gives 7. Fewer than four length bytes
		/// make BitConverter throw, a negative length makes ReadBytes throw, and a short stream
		/// yields fewer bytes than the length says.
		/// </summary>
		private static byte[] ReadNetworkBytes(BinaryReader data)
		{
			// data.ReadInt32 returns unconverted value
			byte[] b = data.ReadBytes(4);
			if (BitConverter.IsLittleEndian)
				Array.Reverse(b, 0, b.Length);

			int len = BitConverter.ToInt32(b, 0);
			return data.ReadBytes(len);
		}

		public Asn1OctetString GetXValue()
		{
			// X goes in as its full DER INTEGER encoding inside the octet string, not as its bare
			// digits.
			Asn1OctetString xValue = new Asn1OctetString(this._valueX.GetDerEncoding());
			return xValue;
		}

		/// <summary>
		/// Returns an AlgorithmIdentifier structure for the DSA parameters.
		/// </summary>
		public AlgorithmIdentifier GetAlgorithmIdentifier()
		{
			// The parameter blob shares this key's P, Q and G nodes and is encoded alongside the
			// DSA public key OID.
			DssParamsBlob p = new DssParamsBlob(this._valueP, this._valueQ, this._valueG);

			AlgorithmIdentifier alg = new AlgorithmIdentifier(new ObjectIdentifier(ObjectIdentifierAsn1Type.DsaPublicKey), DerWriter.W(p));

			return alg;
		}

		/// <summary>
		/// Converts an ASN.1 <c>DsaPrivateKey</c> structure to an equivalent
		/// <see cref="DSAParameters"/> structure.
		/// </summary>
		/// <returns>The DSA parameters formatted as a <b>DSAParameters</b>
		/// structure.</returns>
		public DSAParameters GetKey()
		{
			// Unlike DssParamsBlob.GetKey, this fills Y and X as well as the domain parameters.
			DSAParameters p = new DSAParameters();

			p.P = Asn1Integer.ToMinimalUnsigned(this._valueP.Contents);
			p.Q = Asn1Integer.ToMinimalUnsigned(this._valueQ.Contents);
			p.G = Asn1Integer.ToMinimalUnsigned(this._valueG.Contents);
			p.Y = Asn1Integer.ToMinimalUnsigned(this._valueY.Contents);
			p.X = Asn1Integer.ToMinimalUnsigned(this._valueX.Contents);

			return p;
		}

		#region // reading & writing

		void IAsn1Node.UH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			BerReader.V(Asn1Type.Sequence, tagClass, isConstructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			// The indices map to version, P, Q, G, Y, X, which is the same order YH writes them
			// in.
			switch (tagNumber)
			{
				case 0:
					return this._version;
				case 1:
					return this._valueP;
				case 2:
					return this._valueQ;
				case 3:
					return this._valueG;
				case 4:
					return this._valueY;
				case 5:
					// Reaching X, the sixth element, marks the key complete, and XH throws
					// otherwise. Later elements are ignored.
					this._parsed = true;
					return this._valueX;
			}
			return null;
		}

		void IAsn1Node.WH(byte[] node, int offset, int size)
		{
		}

		void IAsn1Node.XH()
		{
			if (!this._parsed)
				throw new CryptographicException("Invalid DssPrivateKey.");
		}

		public void YH(DerWriter writer)
		{
			writer.N(new IAsn1Node[] { this._version, this._valueP, this._valueQ, this._valueG, this._valueY, this._valueX });
		}

		#endregion
	}
}
