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
	internal class RsaPrivateKeyBlob : IAsn1Type
	{
		private readonly IntegerAsn1Type _version = new IntegerAsn1Type();
		// modulus
		private readonly IntegerAsn1Type _modulus = new IntegerAsn1Type();
		// public exponent
		private readonly IntegerAsn1Type _publicExponent = new IntegerAsn1Type();
		// private exponent
		private readonly IntegerAsn1Type _privateExponent = new IntegerAsn1Type();
		// prime p
		private readonly IntegerAsn1Type _prime1 = new IntegerAsn1Type();
		// prime q
		private readonly IntegerAsn1Type _prime2 = new IntegerAsn1Type();
		// exponent1
		private readonly IntegerAsn1Type _exponent1 = new IntegerAsn1Type();
		// exponent2
		private readonly IntegerAsn1Type _exponent2 = new IntegerAsn1Type();
		// coefficient
		private readonly IntegerAsn1Type _coefficient = new IntegerAsn1Type();
		// dummy used for decoding
		private SequenceAsn1Type _versionsEx;
		/// <summary>
		/// Set when the ninth element is reached. EndRead rejects a sequence with fewer.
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
			this._version = new IntegerAsn1Type(0);
			this._modulus = new IntegerAsn1Type(p.Modulus, false);
			this._publicExponent = new IntegerAsn1Type(p.Exponent, false);
			this._privateExponent = new IntegerAsn1Type(p.D, false);
			this._prime1 = new IntegerAsn1Type(p.P, false);
			this._prime2 = new IntegerAsn1Type(p.Q, false);
			this._exponent1 = new IntegerAsn1Type(p.DP, false);
			this._exponent2 = new IntegerAsn1Type(p.DQ, false);
			this._coefficient = new IntegerAsn1Type(p.InverseQ, false);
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

			this._version = new IntegerAsn1Type(0);
			this._modulus = new IntegerAsn1Type(modulus, false);
			this._publicExponent = new IntegerAsn1Type(exponent, false);
			this._privateExponent = new IntegerAsn1Type(privateExponent, false);
			this._prime1 = new IntegerAsn1Type(prime1, false);
			this._prime2 = new IntegerAsn1Type(prime2, false);
			this._coefficient = new IntegerAsn1Type(inverse, false);

			// The SSH data carries no DP or DQ, so they are derived from D, P and Q. For example,
			// d = 7, p = 5, q = 11 gives dp = 7 mod 4 = 3 and dq = 7 mod 10 = 7.
			MutableMPI pMinus1 = MutableMPI.Sub(new MutableMPI(prime1, false), MutableMPI.CreateFromInt32(1));
			MutableMPI qMinus1 = MutableMPI.Sub(new MutableMPI(prime2, false), MutableMPI.CreateFromInt32(1));
			MutableMPI d = new MutableMPI(privateExponent, false);

			// dp = d mod (p - 1)
			MutableMPI mpi = MutableMPI.Modulo(d, pMinus1);

			// dq = d mod (q - 1)
			MutableMPI mpi2 = MutableMPI.Modulo(d, qMinus1);

			this._exponent1 = new IntegerAsn1Type(mpi.Write(false), false);
			this._exponent2 = new IntegerAsn1Type(mpi2.Write(false), false);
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

			p.Modulus = IntegerAsn1Type.NormalizeInteger(this._modulus.Value);
			// Every other length below is derived from this one, so it is taken after the modulus
			// has been normalized.
			int numBytesN = p.Modulus.Length;

			p.Exponent = IntegerAsn1Type.NormalizeInteger(this._publicExponent.Value);

			// The private exponent D must be the same length as
			// the modulus parameter.
			p.D = IntegerAsn1Type.NormalizeInteger(this._privateExponent.Value,
				numBytesN, numBytesN + 1);

			// P, Q, DP, DQ, and InverseQ are each half the length of the modulus
			// in bytes.

			numBytesN /= 2;
			// Integer division: a 128-byte modulus gives 64 here, and a 129-byte one also gives
			// 64.
			p.P = IntegerAsn1Type.NormalizeInteger(this._prime1.Value,
				numBytesN, numBytesN + 1);

			p.Q = IntegerAsn1Type.NormalizeInteger(this._prime2.Value,
				numBytesN, numBytesN + 1);

			p.DP = IntegerAsn1Type.NormalizeInteger(this._exponent1.Value,
				numBytesN, numBytesN + 1);

			p.DQ = IntegerAsn1Type.NormalizeInteger(this._exponent2.Value,
				numBytesN, numBytesN + 1);

			p.InverseQ = IntegerAsn1Type.NormalizeInteger(this._coefficient.Value,
				numBytesN, numBytesN + 1);

			return p;
		}

		#region // reading / writing

		void IAsn1Type.BeginRead(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			Asn1Reader.EnsureType(Asn1Type.Sequence, tagClass, isConstructed);
		}

		IAsn1Type IAsn1Type.GetEmbeddedValueType(Asn1Type tagClass, bool isConstructed, int tagNumber)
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
					this._versionsEx = new SequenceAsn1Type();
					return this._versionsEx;
			}
			return null;
		}

		void IAsn1Type.OnValue(byte[] node, int offset, int size)
		{
		}

		void IAsn1Type.EndRead()
		{
			if (!this._coefficientParsed)
				throw new CryptographicException("Invalid RsaPrivateKey.");
		}

		#endregion
		public void Write(Asn1Writer writer)
		{
			// Only a key read with a tenth element has one. Keys built from parameters or SSH data
			// are written as nine integers.
			if (this._versionsEx == null)
			{
				writer.WriteSequence(new IAsn1Type[]
				{
					this._version, this._modulus, this._publicExponent, this._privateExponent, this._prime1, this._prime2, this._exponent1, this._exponent2, this._coefficient
				});
			}
			else
			{
				writer.WriteSequence(new IAsn1Type[]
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
	internal class RsaPublicKeyBlob : IAsn1Type
	{
		/// <summary>
		/// Set when the exponent, the second element, is reached. EndRead rejects a sequence
		/// without it.
		/// </summary>
		private bool _sequenceParsed;

		// modulus
		private readonly IntegerAsn1Type _modulus = new IntegerAsn1Type();
		// public exponent
		private readonly IntegerAsn1Type _publicExponent = new IntegerAsn1Type();

		public RsaPublicKeyBlob()
		{
		}

		public RsaPublicKeyBlob(RSAParameters parameters)
		{
			this._modulus = new IntegerAsn1Type(parameters.Modulus, false);
			this._publicExponent = new IntegerAsn1Type(parameters.Exponent, false);
		}

		public RSAParameters GetKey()
		{
			// Declared without new, so every field must be assigned before the struct is returned.
			// The private fields are null.
			RSAParameters p;
			p.Modulus = IntegerAsn1Type.NormalizeInteger(this._modulus.Value);
			p.Exponent = IntegerAsn1Type.NormalizeInteger(this._publicExponent.Value);
			p.D = null;
			p.P = null;
			p.Q = null;
			p.DP = null;
			p.DQ = null;
			p.InverseQ = null;
			return p;
		}

		void IAsn1Type.BeginRead(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			Asn1Reader.EnsureType(Asn1Type.Sequence, tagClass, isConstructed);
		}

		IAsn1Type IAsn1Type.GetEmbeddedValueType(Asn1Type tagClass, bool isConstructed, int tagNumber)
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

		void IAsn1Type.OnValue(byte[] node, int offset, int size)
		{
		}

		void IAsn1Type.EndRead()
		{
			if (!this._sequenceParsed)
				throw new CryptographicException("Invalid RsaPublicKey.");
		}

		public void Write(Asn1Writer writer)
		{
			writer.WriteSequence(new IAsn1Type[] { this._modulus, this._publicExponent });
		}
	}
}
