/*
 * Each CreateEncryptor or CreateDecryptor call builds a fresh BouncyCastle engine from the
 * factory, keys it for the requested direction, and hands it to BlockCipherTransform. In CBC mode
 * the transform also gets a copy of the IV; in ECB mode it gets none. Mode and padding are checked
 * only when a transform is created, so setting an unsupported value fails at that point rather
 * than when it is set.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// A block cipher the framework lacks (Twofish, Blowfish), served by a BouncyCastle engine
	/// behind the framework's SymmetricAlgorithm. ECB and CBC without padding, as SSH uses them.
	/// </summary>
	internal class BlockCipherAlgorithm : SymmetricAlgorithm
	{
		/// <summary>
		/// Called once per transform, so every transform owns separate engine state.
		/// </summary>
		private readonly Func<IBlockCipher> _createEngine;

		public BlockCipherAlgorithm(Func<IBlockCipher> createEngine, int blockSize, KeySizes keySizes, int keySize)
		{
			_createEngine = createEngine;
			BlockSizeValue = blockSize;
			FeedbackSizeValue = blockSize;
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(blockSize, blockSize, 0) };
			LegalKeySizesValue = new KeySizes[] { keySizes };
			KeySizeValue = keySize;
			// CreateTransform accepts only ECB besides this default.
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateTransform(rgbKey, rgbIV, CipherDirection.Encrypt);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateTransform(rgbKey, rgbIV, CipherDirection.Decrypt);
		}

		private ICryptoTransform CreateTransform(byte[] key, byte[] iv, CipherDirection direction)
		{
			if (Mode != CipherMode.ECB && Mode != CipherMode.CBC)
				throw new CryptographicException("Only the ECB and CBC cipher modes are supported.");
			if (Padding != PaddingMode.None)
				throw new CryptographicException("Only PaddingMode.None is supported.");

			IBlockCipher engine = _createEngine();
			engine.Init(direction == CipherDirection.Encrypt, new KeyParameter(key));
			// A null chain tells BlockCipherTransform to run ECB.
			byte[] chain = null;
			if (Mode == CipherMode.CBC)
			{
				// The IV length must equal the engine's block size in bytes; a 16-byte block needs
				// a 16-byte IV.
				if (iv == null || iv.Length != engine.GetBlockSize())
					throw new CryptographicException("The IV does not match the block size.");
				// Cloned because the transform overwrites its chaining value after every block,
				// which would otherwise alter the caller's IV.
				chain = (byte[])iv.Clone();
			}
			return new BlockCipherTransform(engine, direction, chain);
		}

		public override void GenerateKey()
		{
			// KeySizeValue is in bits, so 128 gives 16 bytes.
			KeyValue = new byte[KeySizeValue / 8];
			CryptoHelper.GetRandomBytes(KeyValue, 0, KeyValue.Length);
		}

		public override void GenerateIV()
		{
			IVValue = new byte[BlockSizeValue / 8];
			CryptoHelper.GetRandomBytes(IVValue, 0, IVValue.Length);
		}
	}
}
