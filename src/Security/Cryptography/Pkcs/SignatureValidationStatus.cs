/*
 * Long-based flag set of validation problems; the bits combine, and because no member is 0, a zero
 * value has no name.
 */
using System;

namespace Rebex.Security.Cryptography.Pkcs
{
	[Flags]
	public enum SignatureValidationStatus : long
	{
		CertificateNotValid = 1L,
		CertificateNotAvailable = 2L,
		UnsupportedDigestAlgorithm = 4L,
		UnsupportedSignatureAlgorithm = 8L,
		InvalidSignature = 16L,
		InvalidKeyUsage = 32L,
		ContentTypeMismatch = 64L
	}
}
