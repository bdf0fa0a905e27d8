/*
 * Derives key bytes from a secret and seed in rounds, each appending 16 bytes to an output buffer.
 * GetBytes hands out the front of that buffer and keeps the rest for the next call, and Reset
 * restarts from round one.
 */
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography {
	internal class Ssl3DeriveBytes : DeriveBytes {
		private byte[]             seed;
		private byte[]             secret;
		private IHashTransform     md5;
		private IHashTransform     sha1;
		private int                round;
		private byte[]             label;
		private Rebex.IO.IndexedMemoryStream output = new Rebex.IO.IndexedMemoryStream();
		
		public Ssl3DeriveBytes(byte[] secret, byte[] seed) {
			this.secret = secret;
			this.seed = seed;

			this.md5 = (new HashingAlgorithm(HashingAlgorithmId.MD5)).CreateTransform();
			this.sha1 = (new HashingAlgorithm(HashingAlgorithmId.SHA1)).CreateTransform();

			this.label = new byte[26];

			this.Reset();
		}

		public override void Reset() {
			this.output.Clear();
			this.round = 1;
		}

		public override byte[] GetBytes(int count) {
			int l;

			while (this.output.Length < count) {
				// Round n uses n copies of byte 64+n, so round 1 hashes one 65 and round 2 hashes
				// two 66s; the 26-byte label allows 26 rounds, or 416 bytes, before Reset.
				for (l = 0; l < this.round; l++)
					this.label[l] = (byte) (64 + this.round);
					
				this.sha1.Reset();
				this.sha1.Process(this.label, 0, this.round);
				this.sha1.Process(this.secret, 0, this.secret.Length);
				this.sha1.Process(this.seed, 0, this.seed.Length);

				this.md5.Reset();
				this.md5.Process(this.secret, 0, this.secret.Length);
				this.md5.Process(this.sha1.GetHash(), 0, 20);
				
				this.output.Write(this.md5.GetHash(), 0, 16);

				this.round++;
			}

			byte[] result = this.output.GetRange(0, count);

			this.output.RemoveStart(count);

			return result;
		}

		public void Close() {
		}
	}
}
