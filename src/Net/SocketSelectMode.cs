namespace Rebex.Net
{
	/// <include file='SocketSelectMode.xml' path='docs/member[@name="SocketSelectMode"]/SocketSelectMode/*' />
	public enum SocketSelectMode
	{
		/// <overloads>
		/// <summary>
		/// Specifies poll mode.
		/// </summary>
		/// </overloads>
		/// <include file='SocketSelectMode.xml' path='docs/member[@name="SocketSelectMode.SelectRead"]/*' />
		SelectRead = 0
	}
}
