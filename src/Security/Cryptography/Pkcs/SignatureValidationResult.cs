/*
 * Collects signature problem flags and certificate validation flags, both combined by bitwise OR,
 * so flags from several checks or merged results only accumulate and are never cleared.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.Cryptography;
using Rebex;
using Rebex.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
namespace Rebex.Security.Cryptography.Pkcs {
public class SignatureValidationResult {
	private SignatureValidationStatus status;

	private Rebex.Security.Certificates.ValidationStatus certificateStatus;

	internal SignatureValidationResult() {
	}

	public SignatureValidationStatus Status {
		get {
			return this.status;
		}
	}

	public Rebex.Security.Certificates.ValidationStatus CertificateValidationStatus {
		get {
			return this.certificateStatus;
		}
	}

	public bool Valid {
		get {
			return this.status == 0;
		}
	}

	internal void C(SignatureValidationStatus flags) {
		this.status |= flags;
	}

	internal void D(SignatureValidationResult other) {
		this.status |= other.status;
		this.certificateStatus |= other.certificateStatus;
	}

	internal void I(Rebex.Security.Certificates.ValidationResult result) {
		this.certificateStatus |= result.Status;
		if (!result.Valid) {
			this.status |= SignatureValidationStatus.CertificateNotValid;
		}
	}
}
}
