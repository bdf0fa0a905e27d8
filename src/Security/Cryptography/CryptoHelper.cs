using System;
using System.Security.Cryptography;
using Rebex.Helpers;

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
	}
}
