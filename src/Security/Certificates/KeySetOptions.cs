/*
 * Flag set of key storage options; each member is a single bit, so they combine freely.
 */
using System;

namespace Rebex.Security.Certificates
{
	[Flags]
	public enum KeySetOptions
	{
		Exportable = 0x0001,
		UserProtected = 0x0002,
		MachineKeySet = 0x0020,
		UserKeySet = 0x1000,
		PersistKeySet = 0x8000
	}
}
