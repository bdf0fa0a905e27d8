using System;

namespace Rebex.Net
{
	/// <summary>
	/// The MAC algorithms an SSH session may use; a set of flags.
	/// </summary>
	[Flags]
	public enum SshMacAlgorithm
	{
		None = 0,
		MD5 = 1,
		SHA1 = 2,
		SHA256 = 4,
		SHA512 = 8,
		Any = MD5 | SHA1 | SHA256 | SHA512,
	}
}
