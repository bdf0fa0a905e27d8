using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Symmetric ciphers by <see cref="SymmetricKeyAlgorithmId"/>, served by the framework's
	/// implementations.
	/// </summary>
	public class SymmetricKeyAlgorithm
	{
		/// <summary>
		/// True when the cipher can be created here. Twofish, Blowfish and ArcFour have no
		/// framework implementation and are not supported.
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
				default: return null;
			}
		}
	}
}
