using System;
using System.Net;
using System.Net.Sockets;

namespace Rebex.Net
{
	/// <summary>
	/// Base of the providers that reach the server through a proxy server (SOCKS, HTTP CONNECT):
	/// the Proxy whose address and credentials they use, the connection to it and the reading
	/// and writing of its handshake.
	/// </summary>
	internal abstract class ProxyClient : ProxySocketProvider
	{
		private readonly Proxy proxy;

		protected ProxyClient(Proxy proxy)
		{
			this.proxy = proxy;
		}

		protected Proxy Proxy
		{
			get { return this.proxy; }
		}

		public override IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
		{
			return DirectProxySocketProvider.BeginCall(callback, state, "Connect", new ConnectDelegate(Connect), serverName, null, serverPort);
		}

		public override IAsyncResult BeginConnect(IPEndPoint remoteEndPoint, AsyncCallback callback, object state)
		{
			return DirectProxySocketProvider.BeginCall(callback, state, "Connect", new ConnectDelegate(Connect), null, remoteEndPoint.Address, remoteEndPoint.Port);
		}

		public override void EndConnect(IAsyncResult asyncResult)
		{
			DirectProxySocketProvider.EndCall(asyncResult, "Connect");
		}

		/// <summary>
		/// Connects to the proxy and asks it for the server, by name where one is given.
		/// </summary>
		internal abstract void Connect(string serverName, IPAddress serverAddress, int serverPort);

		/// <summary>
		/// Opens a new connection to the proxy as the inner socket.
		/// </summary>
		protected void OpenProxy()
		{
			if (this.proxy.Host == null)
				throw new ProxySocketException(SocksMessages.InvalidState, ProxySocketExceptionStatus.UnclassifiableError);
			IPEndPoint endPoint;
			try
			{
				endPoint = ProxySocket.ToEndPoint(Dns.GetHostEntry(HostNameHelper.Normalize(this.proxy.Host)), this.proxy.Port);
			}
			catch (Exception error)
			{
				throw new ProxySocketException(error.Message, ProxySocketExceptionStatus.ProxyNameResolutionFailure, error);
			}

			SetSocket(CreateSocket(endPoint.AddressFamily), true);
			try
			{
				InnerSocket.Connect(endPoint);
			}
			catch (SocketException error)
			{
				throw new ProxySocketException(error, ProxySocketExceptionStatus.ConnectFailure);
			}
		}

		protected void Send(byte[] data)
		{
			int offset = 0;
			while (offset < data.Length)
				offset += InnerSocket.Send(data, offset, data.Length - offset, SocketFlags.None);
		}

		protected byte[] Read(int count)
		{
			byte[] data = new byte[count];
			int offset = 0;
			while (offset < count)
			{
				int n = InnerSocket.Receive(data, offset, count - offset, SocketFlags.None);
				if (n <= 0)
					throw new ProxySocketException(SocksMessages.SocketNotConnected, ProxySocketExceptionStatus.ConnectionClosed);
				offset += n;
			}
			return data;
		}

		private delegate void ConnectDelegate(string serverName, IPAddress serverAddress, int serverPort);
	}
}
