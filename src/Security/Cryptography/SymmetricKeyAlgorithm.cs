using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Symmetric ciphers by <see cref="SymmetricKeyAlgorithmId"/>: the framework's implementations,
	/// and BouncyCastle's for Twofish, Blowfish and ArcFour, which the framework lacks.
	/// </summary>
	public class SymmetricKeyAlgorithm
	{
		/// <summary>
		/// True when the cipher can be created here.
		/// </summary>
		public static bool IsSupported(SymmetricKeyAlgorithmId algorithm)
		{
			try
			{
				using (SymmetricAlgorithm cipher = Create(algorithm))
					return cipher != null;
			}
			catch (InvalidOperationException)
			{
				// The framework refuses non-FIPS implementations when the system's FIPS policy is on.
				return false;
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		/// <summary>
		/// Creates the cipher, or returns null when it is not supported.
		/// </summary>
		public static SymmetricAlgorithm Create(SymmetricKeyAlgorithmId algorithm)
		{
			switch (algorithm)
			{
				case SymmetricKeyAlgorithmId.AES: return Aes.Create();
				case SymmetricKeyAlgorithmId.TripleDES: return TripleDES.Create();
				case SymmetricKeyAlgorithmId.DES: return DES.Create();
				case SymmetricKeyAlgorithmId.ArcTwo: return RC2.Create();
				// The framework has none of these three.
				case SymmetricKeyAlgorithmId.Twofish:
					return new BlockCipherAlgorithm(() => new TwofishEngine(), 128, new KeySizes(128, 256, 64), 256);
				case SymmetricKeyAlgorithmId.Blowfish:
					return new BlockCipherAlgorithm(() => new BlowfishEngine(), 64, new KeySizes(32, 448, 8), 128);
				case SymmetricKeyAlgorithmId.ArcFour:
					return new ArcFourAlgorithm();
				default: return null;
			}
		}
	}
}
