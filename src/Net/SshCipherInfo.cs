namespace Rebex.Net
{
	using System;
	using System.Security.Cryptography;
	using Rebex.Security.Cryptography;

	/// <summary>
	/// One negotiated SSH cipher for one direction: its key, IV and block sizes and the transform
	/// that encrypts (client to server) or decrypts (server to client) the packets.
	/// </summary>
	internal class SshCipherInfo
	{
		private readonly string name;
		private readonly bool clientToServer;
		private readonly bool counterMode;
		private readonly SymmetricKeyAlgorithmId algorithm;
		private readonly int keySize;
		private readonly int blockSize;
		private readonly int discard;

		public SshCipherInfo(string name, bool clientToServer)
		{
			this.clientToServer = clientToServer;
			if (name == null)
				return;

			string family = name;
			string mode = null;
			int dash = name.LastIndexOf('-');
			if (dash > 0)
			{
				family = name.Substring(0, dash);
				mode = name.Substring(dash + 1);
				if (mode != "cbc" && mode != "ctr")
					return;
			}

			switch (family)
			{
				case "aes128": Set(out this.algorithm, SymmetricKeyAlgorithmId.AES, out this.keySize, 16, out this.blockSize, 16); break;
				case "aes192": Set(out this.algorithm, SymmetricKeyAlgorithmId.AES, out this.keySize, 24, out this.blockSize, 16); break;
				case "aes256": Set(out this.algorithm, SymmetricKeyAlgorithmId.AES, out this.keySize, 32, out this.blockSize, 16); break;
				case "3des": Set(out this.algorithm, SymmetricKeyAlgorithmId.TripleDES, out this.keySize, 24, out this.blockSize, 8); break;
				case "twofish128": Set(out this.algorithm, SymmetricKeyAlgorithmId.Twofish, out this.keySize, 16, out this.blockSize, 16); break;
				case "twofish192": Set(out this.algorithm, SymmetricKeyAlgorithmId.Twofish, out this.keySize, 24, out this.blockSize, 16); break;
				case "twofish":
				case "twofish256": Set(out this.algorithm, SymmetricKeyAlgorithmId.Twofish, out this.keySize, 32, out this.blockSize, 16); break;
				// RFC 4344 gives blowfish-ctr a 256-bit key; blowfish-cbc keeps 128 bits.
				case "blowfish": Set(out this.algorithm, SymmetricKeyAlgorithmId.Blowfish, out this.keySize, mode == "ctr" ? 32 : 16, out this.blockSize, 8); break;
				// stream ciphers; the 128 and 256 variants drop the first 1536 bytes (RFC 4345)
				case "arcfour": Set(out this.algorithm, SymmetricKeyAlgorithmId.ArcFour, out this.keySize, 16, out this.blockSize, 0); break;
				case "arcfour128": Set(out this.algorithm, SymmetricKeyAlgorithmId.ArcFour, out this.keySize, 16, out this.blockSize, 0); this.discard = 1536; break;
				case "arcfour256": Set(out this.algorithm, SymmetricKeyAlgorithmId.ArcFour, out this.keySize, 32, out this.blockSize, 0); this.discard = 1536; break;
				default:
					return;
			}

			if ((this.blockSize == 0) != (mode == null) || !SymmetricKeyAlgorithm.IsSupported(this.algorithm))
				return;

			this.name = name;
			this.counterMode = mode == "ctr";
		}

		private static void Set(out SymmetricKeyAlgorithmId algorithm, SymmetricKeyAlgorithmId algorithmValue, out int keySize, int keySizeValue, out int blockSize, int blockSizeValue)
		{
			algorithm = algorithmValue;
			keySize = keySizeValue;
			blockSize = blockSizeValue;
		}

		/// <summary>
		/// The cipher's name, or null for a null or unsupported name.
		/// </summary>
		public string M
		{
			get { return this.name; }
		}

		/// <summary>
		/// Key size in bytes.
		/// </summary>
		public int KeySize
		{
			get { return this.keySize; }
		}

		/// <summary>
		/// Block size in bytes, which is also the IV size; 0 for a stream cipher.
		/// </summary>
		public int BlockSize
		{
			get { return this.blockSize; }
		}

		public int IVSize
		{
			get { return this.blockSize; }
		}

		/// <summary>
		/// Creates the packet transform from the derived key and IV (each at least as long as the
		/// sizes above; extra bytes are cut off).
		/// </summary>
		public ICryptoTransform CreateTransform(byte[] key, byte[] iv)
		{
			byte[] k = new byte[this.keySize];
			Array.Copy(key, k, k.Length);
			byte[] v = new byte[this.blockSize];
			Array.Copy(iv, v, v.Length);

			SymmetricAlgorithm algorithm = SymmetricKeyAlgorithm.Create(this.algorithm);
			if (this.blockSize == 0)
			{
				ICryptoTransform stream = this.clientToServer ? algorithm.CreateEncryptor(k, null) : algorithm.CreateDecryptor(k, null);
				if (this.discard > 0)
				{
					byte[] skipped = new byte[this.discard];
					stream.TransformBlock(skipped, 0, skipped.Length, skipped, 0);
				}
				return stream;
			}
			algorithm.Padding = PaddingMode.None;

			if (this.counterMode)
			{
				// CTR: the counter blocks are encrypted in ECB mode, in both directions
				algorithm.Mode = CipherMode.ECB;
				return new CounterModeTransform(algorithm.CreateEncryptor(k, null), v);
			}

			algorithm.Mode = CipherMode.CBC;
			if (this.clientToServer)
				return algorithm.CreateEncryptor(k, v);
			return algorithm.CreateDecryptor(k, v);
		}

		public override string ToString()
		{
			return this.name;
		}
	}
}
