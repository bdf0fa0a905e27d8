using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// A private key in the PKCS #8 form: SEQUENCE { version INTEGER, privateKeyAlgorithm
	/// AlgorithmIdentifier, privateKey OCTET STRING, attributes [0] OPTIONAL }. An RSA key holds an
	/// RSAPrivateKey, a DSA key the INTEGER X with P, Q and G in the algorithm's parameters.
	/// <see cref="Load"/> reads key files: PEM or DER (PKCS #1 RSA and DSA, plain or, in PEM,
	/// encrypted; PKCS #8 plain or encrypted with PBES1 or PBES2), PuTTY .ppk (versions 2 and 3)
	/// and OpenSSH's own format without a passphrase.
	/// </summary>
	public class PrivateKeyInfo : IAsn1Node
	{
		/// <summary>
		/// What a DER blob holds, as PrivateKeyInfoMock tells it from its layout.
		/// </summary>
		public enum BlobContentType
		{
			PublicKey = 0,
			EncryptedPkcs8 = 1,
			RawPrivateKey = 2,
			Pkcs8 = 3
		}

		internal const string WrongPassword = "Unable to decrypt the private key: the password is wrong or the key is damaged.";

		private const string Pbes2Oid = "1.2.840.113549.1.5.13";
		private const string Pbkdf2Oid = "1.2.840.113549.1.5.12";

		private Asn1Integer _version;
		// In an EncryptedPrivateKeyInfo (no version) these two hold the encryption algorithm and
		// the encrypted PrivateKeyInfo.
		private AlgorithmIdentifier _algorithm;
		private Asn1OctetString _privateKey;

		private PrivateKeyInfo()
		{
		}

		public PrivateKeyInfo(RSAParameters parameters)
			: this(new RsaPrivateKeyBlob(parameters))
		{
		}

		private PrivateKeyInfo(RsaPrivateKeyBlob key)
			: this(new AlgorithmIdentifier(new ObjectIdentifier(ObjectIdentifierAsn1Type.RsaEncryption), new Asn1Null().GetDerEncoding()), DerWriter.W(key))
		{
		}

		public PrivateKeyInfo(DSAParameters parameters)
			: this(new DssPrivateKeyBlob(parameters))
		{
		}

		private PrivateKeyInfo(DssPrivateKeyBlob key)
			: this(key.GetAlgorithmIdentifier(), key.GetXValue().Contents)
		{
		}

		private PrivateKeyInfo(AlgorithmIdentifier algorithm, byte[] privateKey)
		{
			_version = new Asn1Integer(0);
			_algorithm = algorithm;
			_privateKey = new Asn1OctetString(privateKey, false);
		}

		internal KeyAlgorithm KeyAlgorithm
		{
			get { return _algorithm.FL(); }
		}

		internal RSAParameters GetRSAParameters()
		{
			if (KeyAlgorithm != KeyAlgorithm.RSA)
				throw new CryptographicException("Not an RSA key.");

			RsaPrivateKeyBlob key = new RsaPrivateKeyBlob();
			BerReader.T(key, _privateKey.Contents);
			return key.GetKey();
		}

		internal DSAParameters GetDSAParameters()
		{
			if (KeyAlgorithm != KeyAlgorithm.DSA || _algorithm.Parameters == null)
				throw new CryptographicException("Not a DSA key with parameters.");

			DssParamsBlob domain = new DssParamsBlob();
			BerReader.T(domain, _algorithm.Parameters);
			DSAParameters parameters = domain.GetKey();
			parameters.X = Asn1Integer.ToMinimalUnsigned(Asn1Integer.Read(_privateKey.Contents).Contents);
			// PKCS #8 leaves out the public value: Y = G^X mod P.
			BigInteger y = BigInteger.ModPow(AsymmetricKeyAlgorithm.ToInteger(parameters.G), AsymmetricKeyAlgorithm.ToInteger(parameters.X), AsymmetricKeyAlgorithm.ToInteger(parameters.P));
			parameters.Y = AsymmetricKeyAlgorithm.ToBytes(y);
			return parameters;
		}

		#region Loading

		/// <summary>
		/// Reads a private key file; the format is found from the contents. The password decrypts
		/// an encrypted key and may be null for one that is not.
		/// </summary>
		/// <exception cref="CryptographicException">The data is no supported key, or the password
		/// does not decrypt it.</exception>
		public static PrivateKeyInfo Load(byte[] data, string password)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			string text = EncodingTools.ASCII.GetString(data, 0, data.Length);
			PrivateKeyFormat format;
			if (text.StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
				format = PrivateKeyFormat.Putty;
			else if (text.Contains("-----BEGIN OPENSSH PRIVATE KEY-----"))
				format = PrivateKeyFormat.OpenSsh;
			else if (text.Contains("-----BEGIN "))
				format = PrivateKeyFormat.Base64Pkcs8;
			else
				format = PrivateKeyFormat.RawPkcs8;

			switch (format)
			{
				case PrivateKeyFormat.Putty:
					return LoadPutty(text, password);
				case PrivateKeyFormat.OpenSsh:
					return LoadOpenSsh(Pem(text));
				case PrivateKeyFormat.Base64Pkcs8:
					if (text.Contains("Proc-Type: 4,ENCRYPTED"))
						return LoadEncryptedPem(text, password);
					return LoadDer(Pem(text), password);
				default:
					return LoadDer(data, password);
			}
		}

		/// <summary>
		/// The content of the first PEM block, one without headers.
		/// </summary>
		private static byte[] Pem(string text)
		{
			int begin = text.IndexOf("-----BEGIN ", StringComparison.Ordinal);
			int start = text.IndexOf('\n', begin) + 1;
			int end = text.IndexOf("-----END ", start, StringComparison.Ordinal);
			if (start <= 0 || end < 0)
				throw new CryptographicException("Invalid PEM key file.");

			string body = text.Substring(start, end - start);
			try
			{
				return Convert.FromBase64String(body);
			}
			catch (FormatException e)
			{
				throw new CryptographicException("Invalid Base-64 encoding of a key.", e);
			}
		}

		/// <summary>
		/// Decrypts an OpenSSL PEM key with Proc-Type and DEK-Info headers (AES or DES-EDE3 in CBC
		/// mode) through BouncyCastle's PEM reader, then reads it as an unencrypted key.
		/// </summary>
		private static PrivateKeyInfo LoadEncryptedPem(string text, string password)
		{
			Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair pair;
			try
			{
				pair = (Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(text), new PemPasswordFinder(password)).ReadObject();
			}
			catch (Exception e)
			{
				throw new CryptographicException(WrongPassword, e);
			}
			return LoadDer(Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetEncoded(), null);
		}

		private static PrivateKeyInfo LoadDer(byte[] der, string password)
		{
			BlobContentType contents;
			KeyAlgorithm algorithm;
			string format;
			if (!PrivateKeyInfoMock.CheckStructure(der, der.Length, out contents, out algorithm, out format))
				throw new CryptographicException("Unsupported private key format.");

			PrivateKeyInfo key = new PrivateKeyInfo();
			switch (contents)
			{
				case BlobContentType.Pkcs8:
					BerReader.T(key, der);
					return key;
				case BlobContentType.EncryptedPkcs8:
					BerReader.T(key, der);
					byte[] plain = Decrypt(key._algorithm, key._privateKey.Contents, password);
					key = new PrivateKeyInfo();
					try
					{
						BerReader.T(key, plain);
					}
					catch (CryptographicException)
					{
						// The padding of a wrong key can happen to be valid.
						throw new CryptographicException(WrongPassword);
					}
					return key;
				case BlobContentType.RawPrivateKey:
					if (algorithm == KeyAlgorithm.DSA)
					{
						DssPrivateKeyBlob dsa = new DssPrivateKeyBlob();
						BerReader.T(dsa, der);
						return new PrivateKeyInfo(dsa);
					}
					RsaPrivateKeyBlob rsa = new RsaPrivateKeyBlob();
					BerReader.T(rsa, der);
					return new PrivateKeyInfo(rsa);
				default:
					throw new CryptographicException("The data holds a public key, not a private key.");
			}
		}

		/// <summary>
		/// Decrypts an EncryptedPrivateKeyInfo's data: PBES2 (PBKDF2 with an HMAC, then a CBC
		/// cipher) or PBES1 (PBKDF1 with MD5 or SHA-1, then DES or RC2).
		/// </summary>
		private static byte[] Decrypt(AlgorithmIdentifier scheme, byte[] data, string password)
		{
			byte[] secret = Encoding.UTF8.GetBytes(password ?? "");
			SymmetricAlgorithm cipher;
			byte[] key;
			string oid = scheme.Oid.Value;
			if (oid == Pbes2Oid)
			{
				Pbes2ParametersWrapper pbes2 = new Pbes2ParametersWrapper();
				BerReader.T(pbes2, scheme.Parameters);
				cipher = pbes2.EncryptionScheme.IL();
				if (cipher == null || pbes2.KeyDerivationFunction.Oid.Value != Pbkdf2Oid)
					throw new CryptographicException("Unsupported key encryption algorithm.");

				Org.BouncyCastle.Asn1.Pkcs.Pbkdf2Params kdf = Org.BouncyCastle.Asn1.Pkcs.Pbkdf2Params.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(pbes2.KeyDerivationFunction.Parameters));
				string digest;
				switch (kdf.Prf.Algorithm.Id)
				{
					case "1.2.840.113549.2.7": digest = "SHA-1"; break;
					case "1.2.840.113549.2.9": digest = "SHA-256"; break;
					case "1.2.840.113549.2.10": digest = "SHA-384"; break;
					case "1.2.840.113549.2.11": digest = "SHA-512"; break;
					default: throw new CryptographicException(string.Format("Unsupported PBKDF2 function ({0}).", kdf.Prf.Algorithm.Id));
				}
				Org.BouncyCastle.Crypto.Generators.Pkcs5S2ParametersGenerator generator = new Org.BouncyCastle.Crypto.Generators.Pkcs5S2ParametersGenerator(Org.BouncyCastle.Security.DigestUtilities.GetDigest(digest));
				generator.Init(secret, kdf.GetSalt(), kdf.IterationCount.IntValue);
				key = ((Org.BouncyCastle.Crypto.Parameters.KeyParameter)generator.GenerateDerivedMacParameters(cipher.KeySize)).GetKey();
			}
			else
			{
				HashingAlgorithmId hash;
				switch (oid)
				{
					case ObjectIdentifierAsn1Type.PbeWithMd5AndDesCbcOid: hash = HashingAlgorithmId.MD5; cipher = DES.Create(); break;
					case ObjectIdentifierAsn1Type.PbeWithSha1AndDesCbcOid: hash = HashingAlgorithmId.SHA1; cipher = DES.Create(); break;
					case ObjectIdentifierAsn1Type.PbeWithMd5AndRc2CbcOid: hash = HashingAlgorithmId.MD5; cipher = RC2.Create(); break;
					case ObjectIdentifierAsn1Type.PbeWithSha1AndRc2CbcOid: hash = HashingAlgorithmId.SHA1; cipher = RC2.Create(); break;
					default: throw new CryptographicException(string.Format("Unsupported key encryption algorithm ({0}).", oid));
				}
				Pkcs5v1PbeParamWrapper pbes1 = new Pkcs5v1PbeParamWrapper();
				BerReader.T(pbes1, scheme.Parameters);

				// PBKDF1: the hash of password and salt, hashed again for each further iteration;
				// the first 8 bytes are the key, the next 8 the IV.
				byte[] derived = new byte[secret.Length + 8];
				secret.CopyTo(derived, 0);
				pbes1.GetSalt().CopyTo(derived, secret.Length);
				for (int i = 0; i < pbes1.Iterations; i++)
					derived = HashingAlgorithm.ComputeHash(hash, derived);
				key = new byte[8];
				byte[] iv = new byte[8];
				Array.Copy(derived, key, 8);
				Array.Copy(derived, 8, iv, 0, 8);
				cipher.KeySize = 64;
				cipher.IV = iv;
				cipher.Mode = CipherMode.CBC;
			}

			try
			{
				using (ICryptoTransform decryptor = cipher.CreateDecryptor(key, cipher.IV))
					return decryptor.TransformFinalBlock(data, 0, data.Length);
			}
			catch (CryptographicException)
			{
				throw new CryptographicException(WrongPassword);
			}
		}

		/// <summary>
		/// Reads a PuTTY .ppk file. Version 2 derives its AES key from the password with SHA-1 and
		/// MACs with HMAC-SHA-1; version 3 derives key, IV and MAC key with Argon2 and MACs with
		/// HMAC-SHA-256. A MAC that does not match means a wrong password.
		/// </summary>
		private static PrivateKeyInfo LoadPutty(string text, string password)
		{
			System.Collections.Generic.Dictionary<string, string> fields = new System.Collections.Generic.Dictionary<string, string>();
			byte[] publicBlob = null;
			byte[] privateBlob = null;
			string[] lines = text.Replace("\r", "").Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				int colon = lines[i].IndexOf(": ", StringComparison.Ordinal);
				if (colon < 0)
					continue;
				string name = lines[i].Substring(0, colon);
				string value = lines[i].Substring(colon + 2);
				fields[name] = value;
				if (name == "Public-Lines" || name == "Private-Lines")
				{
					int count = int.Parse(value);
					byte[] blob = Convert.FromBase64String(string.Join("", lines, i + 1, count));
					i += count;
					if (name == "Public-Lines")
						publicBlob = blob;
					else
						privateBlob = blob;
				}
			}

			string algorithm;
			int version = fields.TryGetValue("PuTTY-User-Key-File-3", out algorithm) ? 3 : fields.TryGetValue("PuTTY-User-Key-File-2", out algorithm) ? 2 : 0;
			if (version == 0 || publicBlob == null || privateBlob == null || !fields.ContainsKey("Private-MAC"))
				throw new CryptographicException("Unsupported PuTTY key file.");

			string encryption = fields["Encryption"];
			bool encrypted = encryption != "none";
			if (encrypted && encryption != "aes256-cbc")
				throw new CryptographicException(string.Format("Unsupported PuTTY key encryption ({0}).", encryption));

			byte[] secret = Encoding.UTF8.GetBytes(encrypted ? password ?? "" : "");
			byte[] cipherKey = new byte[32];
			byte[] iv = new byte[16];
			byte[] macKey;
			HashingAlgorithm mac;
			if (version == 3)
			{
				mac = new HashingAlgorithm(HashingAlgorithmId.SHA256);
				macKey = new byte[0];
				if (encrypted)
				{
					byte[] derived = Argon2(fields, secret);
					Array.Copy(derived, 0, cipherKey, 0, 32);
					Array.Copy(derived, 32, iv, 0, 16);
					macKey = new byte[32];
					Array.Copy(derived, 48, macKey, 0, 32);
				}
			}
			else
			{
				mac = new HashingAlgorithm(HashingAlgorithmId.SHA1);
				macKey = HashingAlgorithm.ComputeHash(HashingAlgorithmId.SHA1, Concat(EncodingTools.ASCII.GetBytes("putty-private-key-file-mac-key"), secret));
				// The AES key is SHA-1(0, password) followed by SHA-1(1, password), cut to 32
				// bytes; the IV is zero.
				for (int i = 0; i < 2; i++)
					Array.Copy(HashingAlgorithm.ComputeHash(HashingAlgorithmId.SHA1, Concat(new byte[] { 0, 0, 0, (byte)i }, secret)), 0, cipherKey, 20 * i, 20 - 8 * i);
			}

			if (encrypted)
			{
				if (privateBlob.Length % 16 != 0)
					throw new CryptographicException(WrongPassword);
				using (SymmetricAlgorithm aes = SymmetricKeyAlgorithm.Create(SymmetricKeyAlgorithmId.AES))
				{
					aes.Mode = CipherMode.CBC;
					aes.Padding = PaddingMode.None;
					using (ICryptoTransform decryptor = aes.CreateDecryptor(cipherKey, iv))
						privateBlob = decryptor.TransformFinalBlock(privateBlob, 0, privateBlob.Length);
				}
			}

			mac.KeyMode = HashingAlgorithmKeyMode.HMAC;
			mac.SetKey(macKey);
			byte[] macData = Concat(SshString(EncodingTools.ASCII.GetBytes(algorithm)), SshString(EncodingTools.ASCII.GetBytes(encryption)),
				SshString(Encoding.UTF8.GetBytes(fields.ContainsKey("Comment") ? fields["Comment"] : "")), SshString(publicBlob), SshString(privateBlob));
			if (!Asn1Integer.AreEqual(mac.ComputeHash(macData), StringHelper.HexToBytes(fields["Private-MAC"])))
				throw new CryptographicException(encrypted ? WrongPassword : "The PuTTY key file is damaged (MAC mismatch).");

			BinaryReader publicReader = new BinaryReader(new MemoryStream(publicBlob));
			BinaryReader privateReader = new BinaryReader(new MemoryStream(privateBlob));
			switch (algorithm)
			{
				case "ssh-rsa":
					return new PrivateKeyInfo(new RsaPrivateKeyBlob(publicReader, privateReader));
				case "ssh-dss":
					return new PrivateKeyInfo(new DssPrivateKeyBlob(publicReader, privateReader));
				default:
					throw new CryptographicException(string.Format("Unsupported key algorithm ({0}).", algorithm));
			}
		}

		/// <summary>
		/// The 80 bytes of a version 3 key: AES key, IV and MAC key.
		/// </summary>
		private static byte[] Argon2(System.Collections.Generic.IDictionary<string, string> fields, byte[] secret)
		{
			int type;
			switch (fields["Key-Derivation"])
			{
				case "Argon2d": type = Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Argon2d; break;
				case "Argon2i": type = Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Argon2i; break;
				default: type = Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Argon2id; break;
			}
			Org.BouncyCastle.Crypto.Parameters.Argon2Parameters parameters = new Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Builder(type)
				.WithVersion(Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Version13)
				.WithMemoryAsKB(int.Parse(fields["Argon2-Memory"]))
				.WithIterations(int.Parse(fields["Argon2-Passes"]))
				.WithParallelism(int.Parse(fields["Argon2-Parallelism"]))
				.WithSalt(StringHelper.HexToBytes(fields["Argon2-Salt"]))
				.Build();
			Org.BouncyCastle.Crypto.Generators.Argon2BytesGenerator generator = new Org.BouncyCastle.Crypto.Generators.Argon2BytesGenerator();
			generator.Init(parameters);
			byte[] derived = new byte[80];
			generator.GenerateBytes(secret, derived);
			return derived;
		}

		/// <summary>
		/// Reads an OpenSSH "openssh-key-v1" key through BouncyCastle, which turns it into PKCS #8.
		/// </summary>
		private static PrivateKeyInfo LoadOpenSsh(byte[] blob)
		{
			Org.BouncyCastle.Crypto.AsymmetricKeyParameter key;
			try
			{
				key = Org.BouncyCastle.Crypto.Utilities.OpenSshPrivateKeyUtilities.ParsePrivateKeyBlob(blob);
			}
			catch (Exception e)
			{
				throw new CryptographicException("Unsupported OpenSSH private key: " + e.Message, e);
			}
			PrivateKeyInfo info = new PrivateKeyInfo();
			BerReader.T(info, Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetEncoded());
			return info;
		}

		private static byte[] SshString(byte[] data)
		{
			return Concat(new byte[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, data);
		}

		private static byte[] Concat(params byte[][] parts)
		{
			MemoryStream result = new MemoryStream();
			foreach (byte[] part in parts)
				result.Write(part, 0, part.Length);
			return result.ToArray();
		}

		#endregion

		#region ASN.1

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			// A version first makes a PrivateKeyInfo; an algorithm first an
			// EncryptedPrivateKeyInfo.
			if (index == 0 && type == Asn1Type.Integer)
				return _version = new Asn1Integer();
			if (index == (_version == null ? 0 : 1))
				return _algorithm = new AlgorithmIdentifier();
			if (index == (_version == null ? 1 : 2))
				return _privateKey = new Asn1OctetString();
			return null;
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (_algorithm == null || _privateKey == null)
				throw new CryptographicException("Invalid private key info.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			if (_version == null)
				writer.N(_algorithm, _privateKey);
			else
				writer.N(_version, _algorithm, _privateKey);
		}

		#endregion
	}
}
