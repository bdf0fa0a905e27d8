/*
 * Runs handshake bytes through up to three hash transforms at once: a legacy pair held in md5 and
 * sha1, and one negotiated algorithm. GetHash returns the concatenated legacy pair when asked for
 * None, or the negotiated hash otherwise, and GetSsl3Hash finishes the pair with a secret.
 * SetProtocolVersion discards the transforms the chosen version does not use; once the pair is
 * gone, GetHash(None) returns null.
 */
using System;

namespace Rebex.Security.Cryptography {

	internal class HandshakeHash : IHashTransform, IDisposable {
		private HashingAlgorithmId algorithm;
		private IHashTransform     md5;
		private IHashTransform     sha1;
		private IHashTransform     hash;

		public HandshakeHash(HashingAlgorithmId algorithm, bool includeLegacy) {
            if (algorithm == HashingAlgorithmId.None || includeLegacy) {
                this.md5 = (new HashingAlgorithm((HashingAlgorithmId)65542)).CreateTransform();
				this.sha1 = (new HashingAlgorithm(HashingAlgorithmId.SHA1)).CreateTransform();
            }

			if (algorithm != HashingAlgorithmId.None) {
				this.algorithm = algorithm;
				this.hash = (new HashingAlgorithm(algorithm)).CreateTransform();
			}
		}

		public int HashSize {
			get {
				// 288 bits equals the 36 bytes of the combined legacy result.
				return 288;
			}
		}

		public void Reset() {
			if (this.hash != null)
				this.hash.Reset();

			if (this.md5 != null)
				this.md5.Reset();

			if (this.sha1 != null)
				this.sha1.Reset();
		}

		public void Process(byte[] array, int ibStart, int cbSize) {
			if (this.hash != null)
				this.hash.Process(array, ibStart, cbSize);

			if (this.md5 != null)
				this.md5.Process(array, ibStart, cbSize);

			if (this.sha1 != null)
				this.sha1.Process(array, ibStart, cbSize);
		}

		byte[] IHashTransform.GetHash() {
			return this.GetHash(HashingAlgorithmId.None);
		}
		
		public byte[] GetHash(HashingAlgorithmId algorithm) {
			if (algorithm == HashingAlgorithmId.None) {
				if (this.md5 == null || this.sha1 == null)
					return null;

				byte[] result = new byte[36];

				Array.Copy(this.md5.GetHash(), 0, result, 0, 16);
				Array.Copy(this.sha1.GetHash(), 0, result, 16, 20);

				return result; 
			}

			// Only the algorithm given to the constructor is answered; any other id yields null.
			if (algorithm != this.algorithm)
				return null;

			return this.hash.GetHash();
		}

		public byte[] GetSsl3Hash(byte[] secret) {
			byte[] result = new byte[36];

			// A discarded transform leaves its part of the result as zeros. FinishHash feeds the
			// secret and padding into these running transforms, so call this only after all
			// handshake data has been processed.
			if (this.md5 != null) {
				Ssl3Hash h = new Ssl3Hash(HashingAlgorithmId.MD5, secret, Ssl3HashMode.B);
				byte[] value = h.FinishHash(this.md5);
				Array.Copy(value, 0, result, 0, 16);
			}

			if (this.sha1 != null) {
				Ssl3Hash h = new Ssl3Hash(HashingAlgorithmId.SHA1, secret, Ssl3HashMode.B);
				byte[] value = h.FinishHash(this.sha1);
				Array.Copy(value, 0, result, 16, 20);
			}

			return result;
		}

		public void Dispose() {
			if (this.hash != null)
				this.hash.Dispose();

			if (this.md5 != null)
				this.md5.Dispose();

			if (this.sha1 != null)
				this.sha1.Dispose();
		}

		public void SetProtocolVersion(int version) {
			// At 771 and above only the negotiated hash is kept; below that only the legacy pair
			// is kept.
			if (version >= 771) {
				if (this.md5 != null) {
					this.md5.Dispose();
					this.md5 = null;
				}

				if (this.sha1 != null) {
					this.sha1.Dispose();
					this.sha1 = null;
				}
			}
			else {
				if (this.hash != null) {
					this.hash.Dispose();
					this.hash = null;
				}
			}
		}
	}
}
