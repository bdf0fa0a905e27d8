namespace Rebex.Net
{
	using System.Net;
	using System.Net.Sockets;

	/// <summary>
	/// Binds a listening socket to a local address, on any free port.
	/// </summary>
	internal class SocketBinder
	{
		public void Bind(Socket socket, IPAddress address)
		{
			socket.Bind(new IPEndPoint(address, 0));
		}
	}
}
