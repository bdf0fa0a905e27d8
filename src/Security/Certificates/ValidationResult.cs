using System;
using Rebex.Security.Certificates;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Identifies the validation status of an certificate.
	/// </summary>
	[Serializable]
	public class ValidationResult
	{
		/// <summary>
		/// Kept as a long and cast on every read. An enum cast never throws, so values outside the
		/// named members are returned as they are.
		/// </summary>
		private long _status;
		private bool _valid;
		private int _errorCode;

		internal ValidationResult(bool valid, long status, int errorCode)
		{
			_valid = valid;
			_status = status;
			// errorCode is 0 when no system code applies.
			_errorCode = errorCode;
		}

		/// <summary>
		/// Gets the validation status.
		/// </summary>
		public ValidationStatus Status { get { return (ValidationStatus)_status; } }

		/// <summary>
		/// Gets a value indicating whether the certificate is valid.
		/// </summary>
		public bool Valid { get { return _valid; } }

		/// <summary>
		/// Gets the system-dependent error code in the case of CertificateValidationException (or 0 in others).
		/// </summary>
		public int ErrorCode { get { return _errorCode; } }
	}
}
