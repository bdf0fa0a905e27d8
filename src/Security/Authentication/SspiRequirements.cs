/*
 * Flag set of SSPI requirements; no member is zero, so an empty set has no name.
 */
using System;

namespace Rebex.Security.Authentication
{
	[Flags]
	public enum SspiRequirements
	{
		Delegation = 0x00001,
		MutualAuthentication = 0x00002,
		Confidentiality = 0x00010,
		Connection = 0x00800,
		Integrity = 0x10000
	}
}
