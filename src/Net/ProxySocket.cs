/*
 * Adapts a ProxySocketProvider to ISocket. Connecting, listening and accepting go through the
 * provider's Begin/End calls, while sending, receiving and the endpoint properties use the
 * provider's inner .NET socket directly. The blocking methods just end the matching Begin call at
 * once. The timeout is stored here and passed on to the provider, which applies it to its socket.
 */
namespace Rebex.Net
{
	using System;
	using System.Net;
	using System.Net.Sockets;

	/// <summary>
	/// A TCP socket that reaches its server through a ProxySocketProvider.
	/// </summary>
	public class ProxySocket
		: ISocket
	{
		/// <summary>
		/// Null when built by the parameterless constructor, which connects directly.
		/// </summary>
		private readonly ISocketFactory factory;
		private readonly ProxySocketProvider provider;
		private int timeout;

		public ProxySocket()
			: this(null, new DirectProxySocketProvider())
		{
		}

		internal ProxySocket(ISocketFactory factory, ProxySocketProvider provider)
		{
			this.factory = factory;
			this.provider = provider;
		}

		/// <summary>
		/// Whether name can be used as a host name or an IP address.
		/// </summary>
		public static bool IsValidHost(string name)
		{
			if (name == null)
				return false;
			// Surrounding spaces are ignored and brackets around an IPv6 literal are removed, so "
			// [::1] " is checked as "::1".
			name = name.Trim();
			if (name.StartsWith("[", StringComparison.Ordinal) && name.EndsWith("]", StringComparison.Ordinal))
				name = name.Substring(1, name.Length - 2);
			// An empty or blank name is rejected before Uri.CheckHostName runs.
			return name.Length > 0 && Uri.CheckHostName(name) != UriHostNameType.Unknown;
		}

		/// <summary>
		/// The endpoint of the first resolved address, IPv4 preferred.
		/// </summary>
		internal static IPEndPoint ToEndPoint(IPHostEntry hostEntry, int port)
		{
			IPAddress found = null;
			// The first IPv4 address ends the search. An IPv6 address is kept only while nothing
			// has been found, and other families are skipped. For [v6 A, v4 B, v6 C] this returns
			// B; for [v6 A, v6 C] it returns A.
			foreach (IPAddress address in hostEntry.AddressList)
			{
				if (address.AddressFamily == AddressFamily.InterNetwork)
				{
					found = address;
					break;
				}
				if (found == null && address.AddressFamily == AddressFamily.InterNetworkV6)
					found = address;
			}
			// An empty list, or one with neither IPv4 nor IPv6 addresses, throws
			// NameResolutionFailure.
			if (found == null)
				throw new ProxySocketException("Unable to resolve hostname.", ProxySocketExceptionStatus.NameResolutionFailure);
			return new IPEndPoint(found, port);
		}

		/// <summary>
		/// The underlying .NET socket; null before connecting.
		/// </summary>
		public Socket Socket
		{
			get { return this.provider.InnerSocket; }
		}

		public ISocketFactory Factory
		{
			get { return this.factory; }
		}

		/// <summary>
		/// Send and receive timeout in milliseconds; 0 or less waits forever.
		/// </summary>
		public int Timeout
		{
			get { return this.timeout; }
			set
			{
				this.timeout = value;
				// The provider also applies the value at once to a socket it already holds.
				this.provider.Timeout = value;
			}
		}

		public int Available
		{
			// Before connecting Socket is null, so these properties report 0, false or null
			// instead of throwing.
			get { return Socket == null ? 0 : Socket.Available; }
		}

		public bool Connected
		{
			get { return Socket != null && Socket.Connected; }
		}

		public SocketInformation Information
		{
			get { return Socket == null ? null : new SocketInformation(Socket); }
		}

		public EndPoint LocalEndPoint
		{
			get { return Socket == null ? null : Socket.LocalEndPoint; }
		}

		public EndPoint RemoteEndPoint
		{
			get { return Socket == null ? null : Socket.RemoteEndPoint; }
		}

		public SocketState GetConnectionState()
		{
			return Connected ? SocketState.Connected : SocketState.NotConnected;
		}

		public bool Poll(int microSeconds, SocketSelectMode mode)
		{
			return Socket.Poll(microSeconds, SelectMode.SelectRead);
		}

		public void Connect(EndPoint remoteEP)
		{
			EndConnect(BeginConnect(remoteEP, null, null));
		}

		public void Connect(string serverName, int serverPort)
		{
			EndConnect(BeginConnect(serverName, serverPort, null, null));
		}

		public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
		{
			IPEndPoint endPoint = remoteEP as IPEndPoint;
			// Any EndPoint other than an IPEndPoint is refused; names go through the host-name
			// overload.
			if (endPoint == null)
				throw new ArgumentException("Only IPEndPoint is supported.", "remoteEP");
			return this.provider.BeginConnect(endPoint, callback, state);
		}

		public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
		{
			// Names reach the provider unresolved, so the provider decides whether the name is
			// resolved locally or by the proxy.
			if (serverName == null)
				throw new ArgumentNullException("serverName");
			return this.provider.BeginConnect(serverName, serverPort, callback, state);
		}

		public void EndConnect(IAsyncResult asyncResult)
		{
			this.provider.EndConnect(asyncResult);
		}

		public EndPoint Listen(ISocket controlSocket)
		{
			return EndListen(BeginListen(controlSocket, null, null));
		}

		public IAsyncResult BeginListen(ISocket controlSocket, AsyncCallback callback, object state)
		{
			ProxySocket control = controlSocket as ProxySocket;
			// The listen request needs the control socket's provider, which only another
			// ProxySocket exposes.
			if (control == null)
				throw new ArgumentException("A socket of a same socket type and settings must be used as a control socket.", "controlSocket");
			return this.provider.BeginListen(control.provider, callback, state);
		}

		public EndPoint EndListen(IAsyncResult asyncResult)
		{
			return this.provider.EndListen(asyncResult);
		}

		/// <summary>
		/// Accepts one connection on the listener; this socket then stands for it.
		/// </summary>
		public ISocket Accept()
		{
			return EndAccept(BeginAccept(null, null));
		}

		public IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return this.provider.BeginAccept(callback, state);
		}

		public ISocket EndAccept(IAsyncResult asyncResult)
		{
			this.provider.EndAccept(asyncResult);
			return this;
		}

		public int Send(byte[] buffer, int offset, int count, SocketFlags socketFlags)
		{
			// Data calls use the inner socket as it stands; before connecting it is null and these
			// calls fail.
			return Socket.Send(buffer, offset, count, socketFlags);
		}

		public IAsyncResult BeginSend(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			return Socket.BeginSend(buffer, offset, count, socketFlags, callback, state);
		}

		public int EndSend(IAsyncResult asyncResult)
		{
			return Socket.EndSend(asyncResult);
		}

		public int Receive(byte[] buffer, int offset, int count, SocketFlags socketFlags)
		{
			return Socket.Receive(buffer, offset, count, socketFlags);
		}

		public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
		{
			return Socket.BeginReceive(buffer, offset, count, socketFlags, callback, state);
		}

		public int EndReceive(IAsyncResult asyncResult)
		{
			return Socket.EndReceive(asyncResult);
		}

		public void Shutdown(SocketShutdown how)
		{
			// Shutting down an unconnected socket does nothing.
			if (Socket != null)
				Socket.Shutdown(how);
		}

		public void Close()
		{
			// The provider closes any listener first, then the inner socket.
			this.provider.Close();
		}
	}
}
