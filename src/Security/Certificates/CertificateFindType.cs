/*
 * Long-based flag enum whose only member, SubjectKeyIdentifier, is zero.
 */
using System;

namespace Rebex.Security.Certificates
{
	[Flags]
	public enum CertificateFindType : long
	{
		SubjectKeyIdentifier = 0L
	}
}
