using System;
using System.Numerics;
using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// A key pair for an asymmetric algorithm: RSA and DSA over the framework's implementations,
	/// which sign and verify hashes, and Diffie-Hellman. For Diffie-Hellman, <see cref="Encrypt"/> with no
	/// data gives our public value and <see cref="Decrypt"/> of the peer's public value gives the
	/// shared secret; both are big-endian unsigned integers without leading zero bytes.
	/// </summary>
	public class AsymmetricKeyAlgorithm : IDisposable
	{
		// Oakley group 2 (RFC 2409, section 6.2), 1024 bits, generator 2.
		private const string Group2Prime =
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
			"EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
			"EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF";

		// Group 14 (RFC 3526, section 3), 2048 bits, generator 2.
		private const string Group14Prime =
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
			"EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
			"EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
			"83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
			"E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
			"15728E5A8AACAA68FFFFFFFFFFFFFFFF";

		private AsymmetricKeyAlgorithmId _algorithm;
		private BigInteger _p;
		private BigInteger _g;
		private BigInteger _x;
		private BigInteger _y;
		private bool _hasKey;

		// the RSA or DSA key, and whether Dispose disposes it
		private AsymmetricAlgorithm _key;
		private bool _ownsKey;

		public AsymmetricKeyAlgorithm()
		{
		}

		/// <summary>
		/// Wraps a framework RSA or DSA key. When ownsKey is set, Dispose disposes it too.
		/// </summary>
		public static AsymmetricKeyAlgorithm CreateFrom(AsymmetricAlgorithm algorithm, bool ownsKey)
		{
			if (algorithm == null)
				throw new ArgumentNullException("algorithm");
			if (!(algorithm is RSA) && !(algorithm is DSA))
				throw new NotSupportedException("Only RSA and DSA keys are supported.");

			AsymmetricKeyAlgorithm result = new AsymmetricKeyAlgorithm();
			result.SetKey(algorithm is RSA ? AsymmetricKeyAlgorithmId.RSA : AsymmetricKeyAlgorithmId.DSA, algorithm, ownsKey);
			return result;
		}

		public AsymmetricKeyAlgorithmId Algorithm
		{
			get
			{
				EnsureKey();
				return _algorithm;
			}
		}

		/// <summary>
		/// Generates a new RSA or DSA key of the given size, or a Diffie-Hellman key in the fixed
		/// group of the given size: 1024 bits is Oakley group 2, 2048 bits is group 14.
		/// </summary>
		public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, int keySize)
		{
			switch (algorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA:
					SetKey(algorithm, new RSACryptoServiceProvider(keySize), true);
					return;
				case AsymmetricKeyAlgorithmId.DSA:
					SetKey(algorithm, new DSACryptoServiceProvider(keySize), true);
					return;
				case AsymmetricKeyAlgorithmId.DiffieHellman:
					break;
				default:
					throw new NotSupportedException(string.Format("Key generation for {0} is not supported.", algorithm));
			}

			string prime;
			switch (keySize)
			{
				case 1024: prime = Group2Prime; break;
				case 2048: prime = Group14Prime; break;
				default: throw ExceptionTools.CreateArgumentOutOfRangeException("keySize", keySize, "Key size is not supported.");
			}

			DiffieHellmanParameters parameters = new DiffieHellmanParameters();
			parameters.P = StringHelper.HexToBytes(prime);
			parameters.G = new byte[] { 2 };
			ImportKey(parameters);
		}

		/// <summary>
		/// Imports Diffie-Hellman parameters. Without a private value X, a new one is generated.
		/// </summary>
		public void ImportKey(DiffieHellmanParameters parameters)
		{
			if (parameters.P == null || parameters.G == null)
				throw new ArgumentException("Diffie-Hellman parameters P and G are required.", "parameters");

			Dispose();
			_algorithm = AsymmetricKeyAlgorithmId.DiffieHellman;
			_p = ToInteger(parameters.P);
			_g = ToInteger(parameters.G);
			if (parameters.X != null)
			{
				_x = ToInteger(parameters.X);
			}
			else
			{
				// A random exponent in [2, p - 2].
				byte[] random = new byte[parameters.P.Length];
				CryptoHelper.GetRandomBytes(random, 0, random.Length);
				_x = ToInteger(random) % (_p - 3) + 2;
			}
			_y = parameters.Y != null ? ToInteger(parameters.Y) : BigInteger.ModPow(_g, _x, _p);
			_hasKey = true;
		}

		/// <summary>
		/// Imports an RSA or DSA public key.
		/// </summary>
		public void ImportKey(PublicKeyInfo publicKey)
		{
			if (publicKey == null)
				throw new ArgumentNullException("publicKey");

			switch (publicKey.GetKeyAlgorithm())
			{
				case KeyAlgorithm.RSA:
					ImportKey(publicKey.GetRSAParameters());
					break;
				case KeyAlgorithm.DSA:
					ImportKey(publicKey.GetDSAParameters());
					break;
				default:
					throw new NotSupportedException(string.Format("Key algorithm {0} is not supported.", publicKey.KeyAlgorithm.Oid.Value));
			}
		}

		/// <summary>
		/// Imports an RSA or DSA private key.
		/// </summary>
		public void ImportKey(PrivateKeyInfo privateKey)
		{
			if (privateKey == null)
				throw new ArgumentNullException("privateKey");

			switch (privateKey.KeyAlgorithm)
			{
				case KeyAlgorithm.RSA:
					ImportKey(privateKey.GetRSAParameters());
					break;
				case KeyAlgorithm.DSA:
					ImportKey(privateKey.GetDSAParameters());
					break;
				default:
					throw new NotSupportedException("Only RSA and DSA keys are supported.");
			}
		}

		private void ImportKey(RSAParameters parameters)
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.ImportParameters(parameters);
			SetKey(AsymmetricKeyAlgorithmId.RSA, rsa, true);
		}

		private void ImportKey(DSAParameters parameters)
		{
			DSACryptoServiceProvider dsa = new DSACryptoServiceProvider();
			dsa.ImportParameters(parameters);
			SetKey(AsymmetricKeyAlgorithmId.DSA, dsa, true);
		}

		private void SetKey(AsymmetricKeyAlgorithmId algorithm, AsymmetricAlgorithm key, bool ownsKey)
		{
			Dispose();
			_algorithm = algorithm;
			_key = key;
			_ownsKey = ownsKey;
			_hasKey = true;
		}

		/// <summary>
		/// The framework's RSA or DSA key.
		/// </summary>
		internal AsymmetricAlgorithm Key
		{
			get
			{
				if (_key == null)
					throw new InvalidOperationException("No RSA or DSA key has been generated or imported.");
				return _key;
			}
		}

		public PublicKeyInfo GetPublicKey()
		{
			RSA rsa = Key as RSA;
			return rsa != null ? new PublicKeyInfo(rsa.ExportParameters(false)) : new PublicKeyInfo(((DSA)_key).ExportParameters(false));
		}

		public PrivateKeyInfo GetPrivateKey()
		{
			RSA rsa = Key as RSA;
			return rsa != null ? new PrivateKeyInfo(rsa.ExportParameters(true)) : new PrivateKeyInfo(((DSA)_key).ExportParameters(true));
		}

		/// <summary>
		/// Signs a hash: RSA gives a PKCS #1 v1.5 signature, DSA the 40 bytes of r and s (see
		/// <see cref="CryptoHelper.EncodeSignature"/> for its DER form).
		/// </summary>
		public byte[] SignHash(byte[] hash, SignatureHashAlgorithm hashAlgorithm)
		{
			if (hash == null)
				throw new ArgumentNullException("hash");

			RSA rsa = Key as RSA;
			if (rsa == null)
				return ((DSA)_key).CreateSignature(hash);

			RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(rsa);
			formatter.SetHashAlgorithm(HashName(hashAlgorithm));
			return formatter.CreateSignature(hash);
		}

		/// <summary>
		/// Verifies a signature of a hash: PKCS #1 v1.5 for RSA; for DSA the DER sequence of r and
		/// s that X.509 uses.
		/// </summary>
		public bool VerifyHash(byte[] hash, SignatureHashAlgorithm hashAlgorithm, byte[] signature)
		{
			if (hash == null)
				throw new ArgumentNullException("hash");
			if (signature == null)
				throw new ArgumentNullException("signature");

			RSA rsa = Key as RSA;
			if (rsa != null)
			{
				RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(rsa);
				deformatter.SetHashAlgorithm(HashName(hashAlgorithm));
				return deformatter.VerifySignature(hash, signature);
			}

			DssSignatureBlob sequence = new DssSignatureBlob();
			try
			{
				BerReader.T(sequence, signature);
				return ((DSA)_key).VerifySignature(hash, sequence.NO());
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		private static string HashName(SignatureHashAlgorithm hashAlgorithm)
		{
			switch (hashAlgorithm)
			{
				case SignatureHashAlgorithm.MD5: return "MD5";
				case SignatureHashAlgorithm.SHA1: return "SHA1";
				case SignatureHashAlgorithm.SHA256: return "SHA256";
				case SignatureHashAlgorithm.SHA384: return "SHA384";
				case SignatureHashAlgorithm.SHA512: return "SHA512";
				default: throw new CryptographicException(string.Format("Unsupported signature hash algorithm ({0}).", hashAlgorithm));
			}
		}

		/// <summary>
		/// For RSA, encrypts the data (PKCS #1 v1.5, as TLS's RSA key exchange does); for
		/// Diffie-Hellman, returns our public value, and the data must be empty.
		/// </summary>
		public byte[] Encrypt(byte[] data)
		{
			if (_algorithm == AsymmetricKeyAlgorithmId.RSA)
				return ((RSA)Key).Encrypt(data, RSAEncryptionPadding.Pkcs1);
			EnsureDiffieHellman();
			if (data == null || data.Length != 0)
				throw new ArgumentException("Diffie-Hellman takes no data to encrypt.", "data");
			return ToBytes(_y);
		}

		/// <summary>
		/// For RSA, decrypts data that Encrypt encrypted; for Diffie-Hellman, returns the secret
		/// agreed with the peer's public value.
		/// </summary>
		public byte[] Decrypt(byte[] data)
		{
			if (_algorithm == AsymmetricKeyAlgorithmId.RSA)
				return ((RSA)Key).Decrypt(data, RSAEncryptionPadding.Pkcs1);
			EnsureDiffieHellman();
			if (data == null)
				throw new ArgumentNullException("data");
			BigInteger peer = ToInteger(data);
			if (peer <= BigInteger.One || peer >= _p - 1)
				throw new System.Security.Cryptography.CryptographicException("Invalid Diffie-Hellman public value.");
			return ToBytes(BigInteger.ModPow(peer, _x, _p));
		}

		public void Dispose()
		{
			_x = BigInteger.Zero;
			_hasKey = false;
			if (_ownsKey && _key != null)
				_key.Dispose();
			_key = null;
		}

		private void EnsureKey()
		{
			if (!_hasKey)
				throw new InvalidOperationException("No key has been generated or imported.");
		}

		private void EnsureDiffieHellman()
		{
			EnsureKey();
			if (_algorithm != AsymmetricKeyAlgorithmId.DiffieHellman)
				throw new NotSupportedException(string.Format("{0} encryption is not supported.", _algorithm));
		}

		// big-endian unsigned bytes to integer
		internal static BigInteger ToInteger(byte[] value)
		{
			byte[] little = new byte[value.Length + 1];
			for (int i = 0; i < value.Length; i++)
				little[i] = value[value.Length - 1 - i];
			return new BigInteger(little);
		}

		// integer to big-endian unsigned bytes without leading zeros
		internal static byte[] ToBytes(BigInteger value)
		{
			byte[] little = value.ToByteArray();
			int length = little.Length;
			while (length > 1 && little[length - 1] == 0)
				length--;
			byte[] big = new byte[length];
			for (int i = 0; i < length; i++)
				big[i] = little[length - 1 - i];
			return big;
		}
	}
}
