/*
 * Runs an already-keyed engine over whole blocks. A null chain means ECB. Otherwise _chain holds
 * the previous ciphertext block, starting from the IV, and is updated in place after each block.
 * As a result, successive TransformBlock calls continue one CBC stream, and the transform cannot
 * be reused. Dispose wipes the chaining value and the scratch block.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// ECB, or CBC when a chaining value is given, over an initialized block cipher engine. Data
	/// must come in whole blocks.
	/// </summary>
	internal class BlockCipherTransform : ICryptoTransform
	{
		private readonly IBlockCipher _engine;
		private readonly CipherDirection _direction;
		private readonly byte[] _chain;
		/// <summary>
		/// Scratch buffer: the XORed plaintext when encrypting, and the saved ciphertext block when
		/// decrypting.
		/// </summary>
		private readonly byte[] _block;
		private readonly int _blockSize;

		public BlockCipherTransform(IBlockCipher engine, CipherDirection direction, byte[] chain)
		{
			_engine = engine;
			_direction = direction;
			_chain = chain;
			_blockSize = engine.GetBlockSize();
			_block = new byte[_blockSize];
		}

		public int InputBlockSize
		{
			get { return _blockSize; }
		}

		public int OutputBlockSize
		{
			get { return _blockSize; }
		}

		public bool CanTransformMultipleBlocks
		{
			get { return true; }
		}

		public bool CanReuseTransform
		{
			get { return false; }
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			// No padding is added or removed; with 16-byte blocks, 20 input bytes throw.
			if (inputCount % _blockSize != 0)
				throw new CryptographicException("The data is not a whole number of blocks.");

			for (int done = 0; done < inputCount; done += _blockSize)
			{
				int input = inputOffset + done;
				int output = outputOffset + done;
				if (_chain == null)
				{
					_engine.ProcessBlock(inputBuffer, input, outputBuffer, output);
				}
				else if (_direction == CipherDirection.Encrypt)
				{
					// CBC encryption XORs the plaintext with the previous ciphertext block, or
					// with the IV for the first block, before encrypting.
					for (int i = 0; i < _blockSize; i++)
						_block[i] = (byte)(inputBuffer[input + i] ^ _chain[i]);
					_engine.ProcessBlock(_block, 0, outputBuffer, output);
					// This ciphertext block becomes the chaining value for the next block.
					Array.Copy(outputBuffer, output, _chain, 0, _blockSize);
				}
				else
				{
					// The ciphertext block is kept first, as the output may overwrite the input.
					Array.Copy(inputBuffer, input, _block, 0, _blockSize);
					_engine.ProcessBlock(inputBuffer, input, outputBuffer, output);
					// Decrypting and then XORing with the previous ciphertext block recovers the
					// plaintext.
					for (int i = 0; i < _blockSize; i++)
						outputBuffer[output + i] ^= _chain[i];
					// The saved ciphertext block becomes the next chaining value.
					Array.Copy(_block, 0, _chain, 0, _blockSize);
				}
			}
			return inputCount;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			// The same whole-block rule applies here; zero input bytes yield an empty array.
			byte[] output = new byte[inputCount];
			TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
			return output;
		}

		public void Dispose()
		{
			if (_chain != null)
				Array.Clear(_chain, 0, _chain.Length);
			Array.Clear(_block, 0, _block.Length);
		}
	}
}
