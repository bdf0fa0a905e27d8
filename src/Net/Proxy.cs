namespace Rebex.Net
{
	/// <summary>
	/// Creates the sockets a session connects through; for now direct TCP connections.
	/// </summary>
	public class Proxy
		: ISocketFactory
	{
		public ISocket CreateSocket()
		{
			return new ProxySocket(this, new DirectProxySocketProvider());
		}

		public override string ToString()
		{
			return "direct connection";
		}
	}
}
