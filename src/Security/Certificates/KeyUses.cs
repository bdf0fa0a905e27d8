/*
 * Flag set of key usage bits. DecipherOnly is 0x8000, outside the low byte that holds all the
 * other members.
 */
using System;

namespace Rebex.Security.Certificates
{
	[Flags]
	public enum KeyUses
	{
		DigitalSignature = 0x0080,
		NonRepudiation = 0x0040,
		KeyEncipherment = 0x0020,
		DataEncipherment = 0x0010,
		KeyAgreement = 0x0008,
		KeyCertSign = 0x0004,
		CrlSign = 0x0002,
		EncipherOnly = 0x0001,
		DecipherOnly = 0x8000
	}
}
