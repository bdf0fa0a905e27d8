/*
 * Internal contract for turning one block at a time, from an input buffer offset to an output
 * buffer offset, in either cipher direction.
 */
namespace Rebex.Security.Cryptography
{
	internal interface IBlockTransform
	{
		int BlockSize { get; }

		void EncryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);

		void DecryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);
	}
}
