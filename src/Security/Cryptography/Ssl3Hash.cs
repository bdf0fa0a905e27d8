/*
 * Computes a keyed two-layer hash with MD5 or SHA1: an inner hash over the data with the secret
 * and pad1, then an outer hash over the secret, pad2 and the inner result. In None mode the secret
 * and pad1 come before the data; in other modes they are appended at finish. Appending at finish
 * lets FinishHash complete a transform that was fed elsewhere.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography {

	internal class Ssl3Hash : IHashTransform, IDisposable {
		private IHashTransform inner;
		private HashingAlgorithmId algorithm;
		private byte[]             pad1;
		private byte[]             pad2;
		private Ssl3HashMode mode;
		private byte[]             secret;
		private int                hashSize;

		public Ssl3Hash(HashingAlgorithmId algorithm, Ssl3HashMode mode) : this(algorithm, null, mode) {
		}

		public Ssl3Hash(HashingAlgorithmId algorithm, byte[] secret, Ssl3HashMode mode) {
			int D;

			switch (algorithm) {
				case HashingAlgorithmId.SHA1: 
					D = 40;
					this.HashSize = 160;
					break;
				case HashingAlgorithmId.MD5:
					D = 48;
					this.HashSize = 128;
					break;
				default:
					throw new ArgumentException("Unsupported algorithm.");
			}

			this.algorithm = algorithm;
			this.mode = mode;

			this.pad1 = new byte[D];
			this.pad2 = new byte[D];

			for (int l = 0; l < D; l++) {
				this.pad1[l] = 0x36;
				this.pad2[l] = 0x5c;
			}

			// Without a secret, a random 64-byte one is drawn; a given secret is cloned, so later
			// changes by the caller do not reach it.
			if (secret == null) {
				var H2 = CryptoHelper.CreateRandomNumberGenerator();

				this.secret = new byte[64];

				H2.GetBytes(this.secret);
			}
			else {
				this.secret = (byte[]) secret.Clone();
			}
		}

		public int HashSize {
			get {
				return this.hashSize;
			}

			private set {
				this.hashSize = value;
			}
		}

		public void Reset() {
			this.inner = null;
		}

		public void Process(byte[] array, int ibStart, int cbSize) {
			// The inner transform is created lazily on the first Process after construction or
			// Reset, and that is when the None-mode prefix is written.
			if (this.inner == null) {
				this.inner = (new HashingAlgorithm(this.algorithm)).CreateTransform();

				if (this.mode == Ssl3HashMode.None) {
					this.inner.Process(this.secret, 0, this.secret.Length);
					this.inner.Process(this.pad1, 0, this.pad1.Length);
				}
			}

			this.inner.Process(array, ibStart, cbSize);
		}

		public byte[] GetHash() {
			return this.FinishHash(this.inner);
		}

		public byte[] FinishHash(IHashTransform A) {
			if (this.mode != Ssl3HashMode.None) {
				A.Process(this.secret, 0, this.secret.Length);
				A.Process(this.pad1, 0, this.pad1.Length);
			}

			IHashTransform U = (new HashingAlgorithm(this.algorithm)).CreateTransform();

			U.Process(this.secret, 0, this.secret.Length);
			U.Process(this.pad2, 0, this.pad2.Length);

			byte[] W2 = A.GetHash();
			
			U.Process(W2, 0, W2.Length);

			W2 = U.GetHash();

			U.Dispose();

			return W2;
		}

		public void Dispose() {
			if (this.inner != null)
				this.inner.Dispose();
		}
	}
}
