namespace Rebex.Net
{
	using System;
	using System.Security.Cryptography;
	using Rebex.Security.Cryptography;

	/// <summary>
	/// One negotiated SSH cipher for one direction: its key, IV and block sizes and the transform
	/// that encrypts (client to server) or decrypts (server to client) the packets.
	/// </summary>
	internal class YDB
	{
		private readonly string name;
		private readonly bool clientToServer;
		private readonly bool counterMode;
		private readonly int keySize;
		private readonly int blockSize;

		public YDB(string name, bool clientToServer)
		{
			this.clientToServer = clientToServer;
			if (name == null)
				return;

			string[] parts = name.Split('-');
			if (parts.Length != 2 || (parts[1] != "cbc" && parts[1] != "ctr"))
				return;

			switch (parts[0])
			{
				case "aes128": this.keySize = 16; this.blockSize = 16; break;
				case "aes192": this.keySize = 24; this.blockSize = 16; break;
				case "aes256": this.keySize = 32; this.blockSize = 16; break;
				case "3des": this.keySize = 24; this.blockSize = 8; break;
				default:
					// not available in .NET
					return;
			}

			this.name = name;
			this.counterMode = parts[1] == "ctr";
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
		/// Block size in bytes, which is also the IV size.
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

			SymmetricAlgorithm algorithm = SymmetricKeyAlgorithm.Create(this.blockSize == 16 ? SymmetricKeyAlgorithmId.AES : SymmetricKeyAlgorithmId.TripleDES);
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
