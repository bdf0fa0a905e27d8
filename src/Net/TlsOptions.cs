/*
 * Flag set of TLS options. Each member other than None is a single bit, so options combine with
 * bitwise OR.
 */
using System;

namespace Rebex.Net
{
	[Flags]
	public enum TlsOptions
	{
		None = 0,
		DoNotCacheSessions = 0x0001,
		StayConnected = 0x0002,
		DoNotInsertEmptyFragment = 0x0100,
		SkipRollbackDetection = 0x0200,
		SilentUnprotect = 0x0400,
		Reserved = 0x0800,
		AllowCloseWhileNegotiating = 0x1000,
		SilentClose = 0x2000
	}
}
