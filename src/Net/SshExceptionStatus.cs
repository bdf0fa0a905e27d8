namespace Rebex.Net
{
	/// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus"]/SshExceptionStatus/*' />
	public enum SshExceptionStatus
	{
		/// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.UnclassifiableError"]/*' />
		UnclassifiableError = 0,

		/// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.ConnectFailure"]/*' />
		ConnectFailure = 1,

		/// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.ConnectionClosed"]/*' />
		ConnectionClosed = 2,

		/// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.ProtocolError"]/*' />
		ProtocolError = 3,

		/// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.UnexpectedMessage"]/*' />
		UnexpectedMessage = 4,

		/// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.Timeout"]/*' />
		Timeout = 5,

        /// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.OperationFailure"]/*' />
        OperationFailure = 6,

        /// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.PasswordChangeRequired"]/*' />
        PasswordChangeRequired = 7,

        /// <include file='SshExceptionStatus.xml' path='docs/member[@name="SshExceptionStatus.SocketError"]/*' />
        SocketError = 8,
    }
}
