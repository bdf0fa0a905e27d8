namespace Rebex.Net
{
	/// <include file='ISocketFactory.xml' path='docs/member[@name="ISocketFactory"]/ISocketFactory/*' />
	/// <preliminary/>
	public interface ISocketFactory
	{
		/// <include file='ISocketFactory.xml' path='docs/member[@name="ISocketFactory.CreateSocket"]/*' />
		ISocket CreateSocket();
	}
}
