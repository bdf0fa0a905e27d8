/*
 * Flag set of allowed TLS versions; Any (0xFFFF) includes every bit that is defined.
 */
using System;

namespace Rebex.Net
{
	[Flags]
	public enum TlsVersion
	{
		None = 0,
		SSL30 = 0x0001,
		TLS10 = 0x0002,
		TLS11 = 0x0004,
		TLS12 = 0x0008,
		Any = 0xFFFF
	}
}
