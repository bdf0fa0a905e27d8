using System;
using System.Security.Cryptography;
using Rebex.Helpers;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Random numbers and the FIPS switch shared by the cryptographic code.
	/// </summary>
	public static class CryptoHelper
	{
		private static bool _useFipsAlgorithmsOnly = CryptoConfig.AllowOnlyFipsAlgorithms;

		/// <summary>
		/// When true, only FIPS-approved algorithms are offered. Starts as the system's setting.
		/// </summary>
		public static bool UseFipsAlgorithmsOnly
		{
			get { return _useFipsAlgorithmsOnly; }
			set { _useFipsAlgorithmsOnly = value; }
		}

		public static RandomNumberGenerator CreateRandomNumberGenerator()
		{
			return RandomNumberGenerator.Create();
		}

		public static void GetRandomBytes(byte[] buffer, int offset, int count)
		{
			BinaryHelper.FillRandom(buffer, offset, count);
		}

		/// <summary>
		/// Gives a signature in the form X.509 stores it: a DSA signature's 40 bytes of r and s
		/// become a DER SEQUENCE of two INTEGERs; others stay as they are.
		/// </summary>
		public static byte[] EncodeSignature(byte[] signature, KeyAlgorithm keyAlgorithm)
		{
			if (keyAlgorithm != KeyAlgorithm.DSA)
				return signature;
			return DerWriter.W(new DssSignatureBlob(signature));
		}
	}
}
