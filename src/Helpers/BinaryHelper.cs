/*
 * Static byte utilities: reading big-endian integers, filling buffers with random bytes from a
 * shared pooled generator, counting bytes after leading zeros, and comparing arrays element by
 * element.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

namespace Rebex.Helpers {

	internal abstract class BinaryHelper {
		const int  PoolSize = 1024;

		BinaryHelper() {
			// disable instantiation
		}

		// reads a big-endian 32-bit unsigned integer:

		public static uint ReadUInt32(byte[] data, int offset) {
			// The byte at offset is the most significant, so 01 02 03 04 yields 0x01020304.
			uint        C = ((uint) data[offset] << 24) 
				+ ((uint) data[offset + 1] << 16)
				+ ((uint) data[offset + 2] << 8)
				+ ((uint) data[offset + 3]);

			return C;
		}

		static RandomNumberGenerator rng = null;
		static byte[]                pool;
		static int                   available;

		public static void FillRandom(byte[] data, int offset, int count) {
			// The generator and pool are created once, under a type lock with a second null check.
			// Pool bytes are then handed out front to back and refilled only when used up; asking
			// for 1500 bytes from a full pool copies 1024, refills, then copies 476.
			if (BinaryHelper.rng == null)
				lock (typeof(BinaryHelper)) {
					if (BinaryHelper.rng == null) {
						BinaryHelper.rng = CryptoHelper.CreateRandomNumberGenerator();
						BinaryHelper.pool = new byte[BinaryHelper.PoolSize];
					}
				}

			lock (BinaryHelper.rng)
				while (count > 0) {
					if (available == 0) {
						BinaryHelper.rng.GetBytes(BinaryHelper.pool);
						available = BinaryHelper.PoolSize;
					}
					
					// write as many random bytes to buffer as available or necesarry:
					
					int l = count;
					
					if (l > available) l = available;
					
					Array.Copy(BinaryHelper.pool, BinaryHelper.PoolSize - available, data, offset, l);
					
					count -= l;
					offset += l;
					available -= l;
				}
		}

		public static int GetSignificantLength(byte[] data) {
			if (data == null)
				return 0;

			// skip leading zeroes

			int      C;

			C = data.Length;

			// Only leading zeros are skipped: {0,0,5,0} gives 2, and an all-zero array gives 0.
			for (int l = 0; l < data.Length; l++)
				if (data[l] != 0)
					break;
				else
					C--;

			return C;
		}
		
		public static bool AreEqual(byte[] first, byte[] second) {
			// Two null arrays compare as not equal.
			if (first == null || second == null)
				return false;

			if (first.Length != second.Length)
				return false;

			for (int l = 0; l < first.Length; l++)
				if (first[l] != second[l])
					return false;

			return true;
		}
	}
}
