namespace Rebex.Net
{
	/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus"]/NetworkSessionExceptionStatus/*' />
	public enum NetworkSessionExceptionStatus
	{
		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.UnclassifiableError"]/*' />
		UnclassifiableError = 0,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.OperationFailure"]/*' />
		OperationFailure = 1,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.ConnectFailure"]/*' />
		ConnectFailure = 2,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.ConnectionClosed"]/*' />
		ConnectionClosed = 3,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.SocketError"]/*' />
		SocketError = 4,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.NameResolutionFailure"]/*' />
		NameResolutionFailure = 5,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.ProtocolError"]/*' />
		ProtocolError = 6,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.OperationAborted"]/*' />
		OperationAborted = 7,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.ServerProtocolViolation"]/*' />
		ServerProtocolViolation = 8,

		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.Timeout"]/*' />
		Timeout = 9,
		/// <include file='NetworkSessionExceptionStatus.xml' path='docs/member[@name="NetworkSessionExceptionStatus.AsyncError"]/*' />
		AsyncError = 10
	}
}
