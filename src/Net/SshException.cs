/*
 * Builds the exception for SSH failures around a disconnect reason and a flag telling whether the
 * server ended the connection. Every constructor chains to the private one, which keeps the status
 * in a field but puts the reason and the flag into the Data dictionary. The public constructors
 * always pass reason Unspecified and flag false. The internal constructors take a reason and
 * derive the status from it. Reason and Remote read those Data entries back.
 */
namespace Rebex.Net
{
	using System;
	using System.Globalization;

	/// <summary>
	/// The exception thrown by the SSH classes. Data["SshRemote"] tells whether the server closed
	/// the connection, Data["ProtocolCode"] holds the disconnect reason number.
	/// </summary>
	[Serializable]
	public class SshException
		: NetworkSessionException
	{
		private readonly SshExceptionStatus status;

		public SshException(string message)
			: this(message, null)
		{
		}

		public SshException(string message, Exception innerException)
			: this(message, innerException, SshExceptionStatus.UnclassifiableError)
		{
		}

		public SshException(string message, Exception innerException, SshExceptionStatus status)
			: this(SshDisconnectReason.Unspecified, false, message, innerException, status)
		{
		}

		internal SshException(SshDisconnectReason reason, string message)
			: this(reason, false, message, null)
		{
		}

		internal SshException(SshDisconnectReason reason, string message, Exception innerException)
			: this(reason, false, message, innerException)
		{
		}

		/// <summary>
		/// Unspecified gives UnclassifiableError; any other reason, such as MacError, gives
		/// ProtocolError.
		/// </summary>
		internal SshException(SshDisconnectReason reason, bool remote, string message, Exception innerException)
			: this(reason, remote, message, innerException, reason == SshDisconnectReason.Unspecified ? SshExceptionStatus.UnclassifiableError : SshExceptionStatus.ProtocolError)
		{
		}

		private SshException(SshDisconnectReason reason, bool remote, string message, Exception innerException, SshExceptionStatus status)
			: base(message, innerException)
		{
			this.status = status;
			Data["SshReason"] = reason;
			Data["SshRemote"] = remote;
			// The number is written as text with the invariant culture, so MacError gives "5".
			ProtocolCode = ((int)reason).ToString(CultureInfo.InvariantCulture);
		}

		protected SshException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Gets the status of this error.
		/// </summary>
		public new SshExceptionStatus Status
		{
			get { return this.status; }
		}

		internal SshDisconnectReason Reason
		{
			// A missing entry, or one holding another type, gives Unspecified.
			get { return Data["SshReason"] is SshDisconnectReason ? (SshDisconnectReason)Data["SshReason"] : SshDisconnectReason.Unspecified; }
		}

		/// <summary>
		/// Whether the server ended the connection.
		/// </summary>
		internal bool Remote
		{
			// A missing or non-bool entry counts as false.
			get { return Data["SshRemote"] is bool && (bool)Data["SshRemote"]; }
		}
	}
}
