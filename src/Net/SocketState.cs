namespace Rebex.Net
{
	/// <include file='SocketState.xml' path='docs/member[@name="SocketState"]/SocketState/*' />
	public enum SocketState
	{
		/// <include file='SocketState.xml' path='docs/member[@name="SocketState.NotConnected"]/*' />
		NotConnected = 0,
		/// <include file='SocketState.xml' path='docs/member[@name="SocketState.Connected"]/*' />
		Connected = 1
	}
}
