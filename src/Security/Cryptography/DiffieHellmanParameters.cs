/*
 * Serializable struct of four byte-array fields, all of them null by default.
 */
using System;

namespace Rebex.Security.Cryptography
{
	[Serializable]
	public struct DiffieHellmanParameters
	{
		public byte[] P;
		public byte[] G;
		public byte[] X;
		public byte[] Y;
	}
}
