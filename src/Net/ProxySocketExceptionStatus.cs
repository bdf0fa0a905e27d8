namespace Rebex.Net
{
	/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus"]/ProxySocketExceptionStatus/*' />
	public enum ProxySocketExceptionStatus
	{
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.ConnectFailure"]/*' />
		ConnectFailure = 0,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.ConnectionClosed"]/*' />
		ConnectionClosed = 1,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.SocketError"]/*' />
		SocketError = 2,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.NameResolutionFailure"]/*' />
		NameResolutionFailure = 3,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.ProtocolError"]/*' />
		ProtocolError = 4,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.ProxyNameResolutionFailure"]/*' />
		ProxyNameResolutionFailure = 5,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.ReceiveFailure"]/*' />
		ReceiveFailure = 6,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.UnclassifiableError"]/*' />
		UnclassifiableError = 7,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.ServerProtocolViolation"]/*' />
		ServerProtocolViolation = 8,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.AsyncError"]/*' />
		AsyncError = 9,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.NotConnected"]/*' />
		NotConnected = 10,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.SendRetryTimeout"]/*' />
		SendRetryTimeout = 11,
		/// <include file='ProxySocketExceptionStatus.xml' path='docs/member[@name="ProxySocketExceptionStatus.Timeout"]/*' />
		Timeout = 12
	}
}
