using System;
using System.Numerics;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// A key pair for an asymmetric algorithm. For Diffie-Hellman, <see cref="Encrypt"/> with no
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

		public AsymmetricKeyAlgorithm()
		{
		}

		/// <summary>
		/// Generates a Diffie-Hellman key in the fixed group of the given size: 1024 bits is Oakley
		/// group 2, 2048 bits is group 14.
		/// </summary>
		public void GenerateKey(AsymmetricKeyAlgorithmId algorithm, int keySize)
		{
			if (algorithm != AsymmetricKeyAlgorithmId.DiffieHellman)
				throw new NotSupportedException(string.Format("Key generation for {0} is not supported.", algorithm));

			string prime;
			switch (keySize)
			{
				case 1024: prime = Group2Prime; break;
				case 2048: prime = Group14Prime; break;
				default: throw ExceptionTools.CreateArgumentOutOfRangeException("keySize", keySize, "Key size is not supported.");
			}

			DiffieHellmanParameters parameters = new DiffieHellmanParameters();
			parameters.P = FromHex(prime);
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
		/// For Diffie-Hellman, returns our public value; the data must be empty.
		/// </summary>
		public byte[] Encrypt(byte[] data)
		{
			EnsureKey();
			if (data == null || data.Length != 0)
				throw new ArgumentException("Diffie-Hellman takes no data to encrypt.", "data");
			return ToBytes(_y);
		}

		/// <summary>
		/// For Diffie-Hellman, returns the secret agreed with the peer's public value.
		/// </summary>
		public byte[] Decrypt(byte[] data)
		{
			EnsureKey();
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
		}

		private void EnsureKey()
		{
			if (!_hasKey)
				throw new InvalidOperationException("No key has been generated or imported.");
		}

		// big-endian unsigned bytes to integer
		private static BigInteger ToInteger(byte[] value)
		{
			byte[] little = new byte[value.Length + 1];
			for (int i = 0; i < value.Length; i++)
				little[i] = value[value.Length - 1 - i];
			return new BigInteger(little);
		}

		// integer to big-endian unsigned bytes without leading zeros
		private static byte[] ToBytes(BigInteger value)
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

		private static byte[] FromHex(string hex)
		{
			byte[] result = new byte[hex.Length / 2];
			for (int i = 0; i < result.Length; i++)
				result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return result;
		}
	}
}
