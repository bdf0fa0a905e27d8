using System;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// A running hash or HMAC computation. HashSize is in bits. GetHash ends the computation;
	/// Reset starts a new one.
	/// </summary>
	public interface IHashTransform : IDisposable
	{
		int HashSize { get; }

		void Reset();

		void Process(byte[] buffer, int offset, int count);

		byte[] GetHash();
	}
}
