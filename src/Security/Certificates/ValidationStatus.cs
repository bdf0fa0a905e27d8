using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Problems found when a certificate is validated. Flags with a counterpart in
	/// X509ChainStatusFlags have its value; the others lie above 32 bits.
	/// </summary>
	[Flags]
	public enum ValidationStatus : long
	{
		TimeNotValid = 0x1L,
		Revoked = 0x4L,
		RootNotTrusted = 0x20L,
		UnknownRev = 0x40L,
		IncompleteChain = 0x10000L,
		OfflineRev = 0x1000000L,
		UnknownCa = 0x100000000L,
		CnNotMatch = 0x200000000L,
		Malformed = 0x400000000L,
		UnknownError = 0x800000000L
	}
}
