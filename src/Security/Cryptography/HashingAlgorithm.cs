/*
 * Computes a plain hash or an HMAC over byte arrays with the framework's hash classes. The
 * constructor fixes one of five hash ids, while KeyMode and SetKey choose keyed or plain mode.
 * CreateTransform builds a fresh framework object per computation, wrapped in the private
 * IHashTransform, and ComputeHash is the one-shot path through it.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Computes hashes, or HMACs when <see cref="KeyMode"/> is HMAC, with the framework's hash
	/// classes.
	/// </summary>
	public class HashingAlgorithm
	{
		private readonly HashingAlgorithmId _id;
		private HashingAlgorithmKeyMode _keyMode;
		private byte[] _key;

		/// <summary>
		/// Throws NotSupportedException for any id other than MD5, SHA-1, SHA-256, SHA-384 or
		/// SHA-512 after masking, so every later switch sees only these five.
		/// </summary>
		public HashingAlgorithm(HashingAlgorithmId id)
		{
			// Only the low 16 bits name the algorithm; callers may set flags above them.
			_id = (HashingAlgorithmId)((int)id & 0xFFFF);
			if (!IsSupported(_id))
				throw new NotSupportedException(string.Format("Hashing algorithm {0} is not supported.", id));
		}

		public HashingAlgorithmKeyMode KeyMode
		{
			get { return _keyMode; }
			set { _keyMode = value; }
		}

		/// <summary>
		/// Sets the HMAC key.
		/// </summary>
		public void SetKey(byte[] key)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			// The array is cloned, so later changes to the caller's array do not reach the stored
			// key; a new key affects only transforms created afterwards.
			_key = (byte[])key.Clone();
		}

		public static bool IsSupported(HashingAlgorithmId id)
		{
			switch (id)
			{
				case HashingAlgorithmId.MD5:
				case HashingAlgorithmId.SHA1:
				case HashingAlgorithmId.SHA256:
				case HashingAlgorithmId.SHA384:
				case HashingAlgorithmId.SHA512:
					return true;
				default:
					return false;
			}
		}

		public byte[] ComputeHash(byte[] data)
		{
			using (IHashTransform transform = CreateTransform())
			{
				transform.Process(data, 0, data.Length);
				return transform.GetHash();
			}
		}

		public static byte[] ComputeHash(HashingAlgorithmId id, byte[] data)
		{
			return new HashingAlgorithm(id).ComputeHash(data);
		}

		public IHashTransform CreateTransform()
		{
			// KeyMode is read at each call, so changing it alters only later transforms; HMAC mode
			// without SetKey fails here instead of hashing unkeyed.
			if (_keyMode == HashingAlgorithmKeyMode.HMAC)
			{
				if (_key == null)
					throw new InvalidOperationException("HMAC key has not been set.");
				return new Transform(CreateHmac(_id, _key));
			}
			return new Transform(CreateHash(_id));
		}

		private static HashAlgorithm CreateHash(HashingAlgorithmId id)
		{
			switch (id)
			{
				case HashingAlgorithmId.MD5: return MD5.Create();
				case HashingAlgorithmId.SHA1: return SHA1.Create();
				case HashingAlgorithmId.SHA256: return SHA256.Create();
				case HashingAlgorithmId.SHA384: return SHA384.Create();
				// This arm is reached only for SHA512, because the constructor rejects every other
				// id.
				default: return SHA512.Create();
			}
		}

		private static HMAC CreateHmac(HashingAlgorithmId id, byte[] key)
		{
			switch (id)
			{
				case HashingAlgorithmId.MD5: return new HMACMD5(key);
				case HashingAlgorithmId.SHA1: return new HMACSHA1(key);
				case HashingAlgorithmId.SHA256: return new HMACSHA256(key);
				case HashingAlgorithmId.SHA384: return new HMACSHA384(key);
				default: return new HMACSHA512(key);
			}
		}

		private class Transform : IHashTransform
		{
			private readonly HashAlgorithm _hash;

			public Transform(HashAlgorithm hash)
			{
				_hash = hash;
			}

			public int HashSize
			{
				get { return _hash.HashSize; }
			}

			public void Reset()
			{
				_hash.Initialize();
			}

			public void Process(byte[] buffer, int offset, int count)
			{
				_hash.TransformBlock(buffer, offset, count, null, 0);
			}

			public byte[] GetHash()
			{
				// An empty final block finishes the computation over all bytes given to Process
				// since the last reset.
				_hash.TransformFinalBlock(new byte[0], 0, 0);
				byte[] result = _hash.Hash;
				// The next Process starts a new computation.
				_hash.Initialize();
				return result;
			}

			public void Dispose()
			{
				_hash.Clear();
			}
		}
	}
}
