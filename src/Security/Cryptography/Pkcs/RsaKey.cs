namespace Rebex.Security.Cryptography.Pkcs
{
	using System;
	using System.IO;
	using System.Security.Cryptography;

	/// <summary>
	/// ASN.1 <b>RSAPrivateKey</b> Structure
	/// </summary>
	/// <remarks>
	/// RFC 3447: A.1.2
	/// See: RSA Labs: PKCS #1
	/// </remarks>
	internal class RsaPrivateKeyBlob : IAsn1Node
	{
		private readonly Asn1Integer _version = new Asn1Integer();
		// modulus
		private readonly Asn1Integer _modulus = new Asn1Integer();
		// public exponent
		private readonly Asn1Integer _publicExponent = new Asn1Integer();
		// private exponent
		private readonly Asn1Integer _privateExponent = new Asn1Integer();
		// prime p
		private readonly Asn1Integer _prime1 = new Asn1Integer();
		// prime q
		private readonly Asn1Integer _prime2 = new Asn1Integer();
		// exponent1
		private readonly Asn1Integer _exponent1 = new Asn1Integer();
		// exponent2
		private readonly Asn1Integer _exponent2 = new Asn1Integer();
		// coefficient
		private readonly Asn1Integer _coefficient = new Asn1Integer();
		// dummy used for decoding
		private Asn1RawNode _versionsEx;
		/// <summary>
		/// Set when the ninth element is reached. XH rejects a sequence with fewer.
		/// </summary>
		private bool _coefficientParsed;

		public RsaPrivateKeyBlob()
		{
		}

		/// <summary>
		/// Converts a <see cref="RSAParameters"/> structure
		/// to an ASN.1 <c>RSAPrivateKey</c> structure.
		/// </summary>
		/// <param name="p"></param>
		public RsaPrivateKeyBlob(RSAParameters p)
		{
			this._version = new Asn1Integer(0);
			this._modulus = new Asn1Integer(p.Modulus, false);
			this._publicExponent = new Asn1Integer(p.Exponent, false);
			this._privateExponent = new Asn1Integer(p.D, false);
			this._prime1 = new Asn1Integer(p.P, false);
			this._prime2 = new Asn1Integer(p.Q, false);
			this._exponent1 = new Asn1Integer(p.DP, false);
			this._exponent2 = new Asn1Integer(p.DQ, false);
			this._coefficient = new Asn1Integer(p.InverseQ, false);
		}

		/// <summary>
		/// Converts a SSH RSA key (private fields) to an ASN.1 <c>RSAPrivateKey</c> structure.
		/// </summary>
		internal RsaPrivateKeyBlob(BinaryReader data, BinaryReader rest)
		{
			byte[] keyLengthBytes = ReadNetworkBytes(data);

			string head = EncodingTools.ASCII.GetString(keyLengthBytes, 0, keyLengthBytes.Length);
			// The first field names the key type and must be exactly ssh-rsa.
			if (keyLengthBytes.Length != "ssh-rsa".Length || head != "ssh-rsa")
				throw new CryptographicException("Invalid RSA private key.");

			// The public reader holds the exponent before the modulus. The rest reader holds D, P,
			// Q and the inverse, which is stored unchanged as the coefficient.
			byte[] exponent = ReadNetworkBytes(data);
			byte[] modulus = ReadNetworkBytes(data);
			byte[] privateExponent = ReadNetworkBytes(rest);
			byte[] prime1 = ReadNetworkBytes(rest);
			byte[] prime2 = ReadNetworkBytes(rest);
			byte[] inverse = ReadNetworkBytes(rest);

			this._version = new Asn1Integer(0);
			this._modulus = new Asn1Integer(modulus, false);
			this._publicExponent = new Asn1Integer(exponent, false);
			this._privateExponent = new Asn1Integer(privateExponent, false);
			this._prime1 = new Asn1Integer(prime1, false);
			this._prime2 = new Asn1Integer(prime2, false);
			this._coefficient = new Asn1Integer(inverse, false);

			// The SSH data carries no DP or DQ, so they are derived from D, P and Q. For example,
			// d = 7, p = 5, q = 11 gives dp = 7 mod 4 = 3 and dq = 7 mod 10 = 7.
			MD pMinus1 = MD.Sub(new MD(prime1, false), MD.CreateFromInt32(1));
			MD qMinus1 = MD.Sub(new MD(prime2, false), MD.CreateFromInt32(1));
			MD d = new MD(privateExponent, false);

			// dp = d mod (p - 1)
			MD mpi = MD.Modulo(d, pMinus1);

			// dq = d mod (q - 1)
			MD mpi2 = MD.Modulo(d, qMinus1);

			this._exponent1 = new Asn1Integer(mpi.XB(false), false);
			this._exponent2 = new Asn1Integer(mpi2.XB(false), false);
		}

		/// <summary>
		/// Same 4-byte big-endian length prefix as in the DSA blob. A short stream yields a short
		/// array.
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

		/// <summary>
		/// Converts an ASN.1 <c>RSAPrivateKey</c> structure to an equivalent
		/// <see cref="RSAParameters"/> structure.
		/// </summary>
		/// <returns>The RSA parameters formatted as an <b>RSAParameters</b>
		/// structure.</returns>
		public RSAParameters GetKey()
		{
			RSAParameters p = new RSAParameters();

			p.Modulus = Asn1Integer.ToMinimalUnsigned(this._modulus.Contents);
			// Every other length below is derived from this one, so it is taken after the modulus
			// has been normalized.
			int numBytesN = p.Modulus.Length;

			p.Exponent = Asn1Integer.ToMinimalUnsigned(this._publicExponent.Contents);

			// The private exponent D must be the same length as
			// the modulus parameter.
			p.D = Asn1Integer.ToMinimalUnsigned(this._privateExponent.Contents,
				numBytesN, numBytesN + 1);

			// P, Q, DP, DQ, and InverseQ are each half the length of the modulus
			// in bytes.

			numBytesN /= 2;
			// Integer division: a 128-byte modulus gives 64 here, and a 129-byte one also gives
			// 64.
			p.P = Asn1Integer.ToMinimalUnsigned(this._prime1.Contents,
				numBytesN, numBytesN + 1);

			p.Q = Asn1Integer.ToMinimalUnsigned(this._prime2.Contents,
				numBytesN, numBytesN + 1);

			p.DP = Asn1Integer.ToMinimalUnsigned(this._exponent1.Contents,
				numBytesN, numBytesN + 1);

			p.DQ = Asn1Integer.ToMinimalUnsigned(this._exponent2.Contents,
				numBytesN, numBytesN + 1);

			p.InverseQ = Asn1Integer.ToMinimalUnsigned(this._coefficient.Contents,
				numBytesN, numBytesN + 1);

			return p;
		}

		#region // reading / writing

		void IAsn1Node.UH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			BerReader.V(Asn1Type.Sequence, tagClass, isConstructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			switch (tagNumber)
			{
				case 0:
					return this._version;
				case 1:
					return this._modulus;
				case 2:
					return this._publicExponent;
				case 3:
					return this._privateExponent;
				case 4:
					return this._prime1;
				case 5:
					return this._prime2;
				case 6:
					return this._exponent1;
				case 7:
					return this._exponent2;
				case 8:
					this._coefficientParsed = true;
					return this._coefficient;
				// A tenth element is kept as a generic sequence so Write can emit it again.
				// Anything after it is ignored.
				case 9:
					this._versionsEx = new Asn1RawNode();
					return this._versionsEx;
			}
			return null;
		}

		void IAsn1Node.WH(byte[] node, int offset, int size)
		{
		}

		void IAsn1Node.XH()
		{
			if (!this._coefficientParsed)
				throw new CryptographicException("Invalid RsaPrivateKey.");
		}

		#endregion
		public void YH(DerWriter writer)
		{
			// Only a key read with a tenth element has one. Keys built from parameters or SSH data
			// are written as nine integers.
			if (this._versionsEx == null)
			{
				writer.N(new IAsn1Node[]
				{
					this._version, this._modulus, this._publicExponent, this._privateExponent, this._prime1, this._prime2, this._exponent1, this._exponent2, this._coefficient
				});
			}
			else
			{
				writer.N(new IAsn1Node[]
				{
					this._version, this._modulus, this._publicExponent, this._privateExponent, this._prime1, this._prime2, this._exponent1, this._exponent2, this._coefficient,
					this._versionsEx
				});
			}
		}
	}

	/// <summary>
	/// ASN.1 <b>RSAPublicKey</b> Structure
	/// </summary>
	/// <remarks>
	/// RFC 3447: A.1.1
	/// See: RSA Labs: PKCS #1
	/// </remarks>
	internal class RsaPublicKeyBlob : IAsn1Node
	{
		/// <summary>
		/// Set when the exponent, the second element, is reached. XH rejects a sequence
		/// without it.
		/// </summary>
		private bool _sequenceParsed;

		// modulus
		private readonly Asn1Integer _modulus = new Asn1Integer();
		// public exponent
		private readonly Asn1Integer _publicExponent = new Asn1Integer();

		public RsaPublicKeyBlob()
		{
		}

		public RsaPublicKeyBlob(RSAParameters parameters)
		{
			this._modulus = new Asn1Integer(parameters.Modulus, false);
			this._publicExponent = new Asn1Integer(parameters.Exponent, false);
		}

		public RSAParameters GetKey()
		{
			// Declared without new, so every field must be assigned before the struct is returned.
			// The private fields are null.
			RSAParameters p;
			p.Modulus = Asn1Integer.ToMinimalUnsigned(this._modulus.Contents);
			p.Exponent = Asn1Integer.ToMinimalUnsigned(this._publicExponent.Contents);
			p.D = null;
			p.P = null;
			p.Q = null;
			p.DP = null;
			p.DQ = null;
			p.InverseQ = null;
			return p;
		}

		void IAsn1Node.UH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			BerReader.V(Asn1Type.Sequence, tagClass, isConstructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			switch (tagNumber)
			{
				case 0:
					return this._modulus;
				case 1:
					this._sequenceParsed = true;
					return this._publicExponent;
			}
			return null;
		}

		void IAsn1Node.WH(byte[] node, int offset, int size)
		{
		}

		void IAsn1Node.XH()
		{
			if (!this._sequenceParsed)
				throw new CryptographicException("Invalid RsaPublicKey.");
		}

		public void YH(DerWriter writer)
		{
			writer.N(new IAsn1Node[] { this._modulus, this._publicExponent });
		}
	}
}
