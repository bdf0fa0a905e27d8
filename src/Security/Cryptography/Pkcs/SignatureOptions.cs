/*
 * Long-based flag set of signing options; each member is one bit, so they combine.
 */
using System;

namespace Rebex.Security.Cryptography.Pkcs
{
	[Flags]
	public enum SignatureOptions : long
	{
		DisableSignedAttributes = 1L,
		DisableMicrosoftExtensions = 2L,
		DisableSMimeCapabilities = 4L,
		SkipCertificateUsageCheck = 8L
	}
}
