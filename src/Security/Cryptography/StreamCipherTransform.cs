/*
 * Adapts an initialized stream cipher engine to ICryptoTransform. Every call hands the bytes
 * straight to ProcessBytes with no buffering or padding, so output length equals input length. The
 * engine's keystream position carries over from TransformBlock calls into TransformFinalBlock.
 */
using Org.BouncyCastle.Crypto;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// An initialized stream cipher engine as a framework transform; any number of bytes at a time.
	/// </summary>
	internal class StreamCipherTransform : ICryptoTransform
	{
		private readonly IStreamCipher _engine;

		public StreamCipherTransform(IStreamCipher engine)
		{
			_engine = engine;
		}

		public int InputBlockSize
		{
			get { return 1; }
		}

		public int OutputBlockSize
		{
			get { return 1; }
		}

		public bool CanTransformMultipleBlocks
		{
			get { return true; }
		}

		/// <summary>
		/// False because each processed byte advances the engine's keystream.
		/// </summary>
		public bool CanReuseTransform
		{
			get { return false; }
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			_engine.ProcessBytes(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
			return inputCount;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			byte[] output = new byte[inputCount];
			_engine.ProcessBytes(inputBuffer, inputOffset, inputCount, output, 0);
			return output;
		}

		public void Dispose()
		{
			// Reset returns the engine to its keyed starting state rather than freeing it.
			_engine.Reset();
		}
	}
}
