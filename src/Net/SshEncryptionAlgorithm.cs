using System;

namespace Rebex.Net
{
	/// <summary>
	/// Encryption algorithm families that may be offered to the server.
	/// </summary>
	[Flags]
	public enum SshEncryptionAlgorithm
	{
		None = 0x00,

		RC4 = 0x01,

		TripleDES = 0x02,

		AES = 0x04,

		Blowfish = 0x08,

		Twofish = 0x10,

		Any = 0xFF,
	}
}
