using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Rebex.Net
{
	/// <summary>
	/// Reaches the server through a SOCKS proxy: version 4 (IPv4 addresses resolved here, an
	/// optional user id; with ProxyType.Socks4a, names resolved by the proxy) or version 5 (names
	/// resolved by the proxy, optional user name and password). Listen and Accept use the BIND
	/// command.
	/// </summary>
	internal abstract class SocksClient : ProxyClient
	{
		private const byte CommandConnect = 1;
		private const byte CommandBind = 2;

		private readonly bool v5;

		protected SocksClient(bool v5, Proxy proxy)
			: base(proxy)
		{
			this.v5 = v5;
		}

		//
		// async interface
		//

		public override IAsyncResult BeginListen(ProxySocketProvider controlSocket, AsyncCallback callback, object state)
		{
			return DirectProxySocketProvider.BeginCall(callback, state, "Listen", new ListenDelegate(Listen), controlSocket);
		}

		public override IPEndPoint EndListen(IAsyncResult asyncResult)
		{
			return (IPEndPoint)DirectProxySocketProvider.EndCall(asyncResult, "Listen");
		}

		public override IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return DirectProxySocketProvider.BeginCall(callback, state, "Accept", new AcceptDelegate(Accept));
		}

		public override void EndAccept(IAsyncResult asyncResult)
		{
			DirectProxySocketProvider.EndCall(asyncResult, "Accept");
		}

		/// <summary>
		/// A BIND listener is the proxy connection itself, closed with the socket.
		/// </summary>
		public override void CloseListener()
		{
		}


		//
		// connect / listen / accept
		//

		internal override void Connect(string serverName, IPAddress serverAddress, int serverPort)
		{
			OpenProxy();
			Request(CommandConnect, serverName, serverAddress, serverPort);
		}

		/// <summary>
		/// Asks the proxy to listen for the peer of the control connection; returns the address
		/// the proxy listens on.
		/// </summary>
		public IPEndPoint Listen(ProxySocketProvider controlSocket)
		{
			if (controlSocket.InnerSocket == null || !controlSocket.InnerSocket.Connected)
				throw new ProxySocketException(SocksMessages.ControlSocketNotConnected, ProxySocketExceptionStatus.NotConnected);
			IPEndPoint peer = (IPEndPoint)controlSocket.InnerSocket.RemoteEndPoint;
			OpenProxy();
			IPEndPoint bound = Request(CommandBind, null, peer.Address, peer.Port);
			// a proxy listening on all interfaces answers 0.0.0.0: it is reached at its own address
			if (bound.Address.Equals(IPAddress.Any))
				bound = new IPEndPoint(((IPEndPoint)InnerSocket.RemoteEndPoint).Address, bound.Port);
			return bound;
		}

		/// <summary>
		/// Waits for the proxy's second BIND reply, sent when the peer has connected.
		/// </summary>
		public void Accept()
		{
			ReadReply();
		}

		/// <summary>
		/// Sends one command and reads its reply; returns the address the reply names.
		/// </summary>
		private IPEndPoint Request(byte command, string serverName, IPAddress serverAddress, int serverPort)
		{
			byte[] request;
			if (this.v5)
			{
				Authenticate();
				byte[] address;
				byte type;
				if (serverName != null)
				{
					address = Encoding.ASCII.GetBytes(HostNameHelper.Normalize(serverName));
					type = 3;
				}
				else
				{
					address = serverAddress.GetAddressBytes();
					type = serverAddress.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)4 : (byte)1;
				}
				int length = 6 + address.Length + (type == 3 ? 1 : 0);
				request = new byte[length];
				request[0] = 5;
				request[1] = command;
				request[3] = type;
				int offset = 4;
				if (type == 3)
					request[offset++] = (byte)address.Length;
				address.CopyTo(request, offset);
				offset += address.Length;
				request[offset] = (byte)(serverPort >> 8);
				request[offset + 1] = (byte)serverPort;
			}
			else
			{
				byte[] name = new byte[0];
				if (serverName != null && Proxy.ProxyType == ProxyType.Socks4a)
				{
					// 0.0.0.1: an invalid address that tells the proxy to read the name after the user id
					name = Encoding.ASCII.GetBytes(HostNameHelper.Normalize(serverName) + "\0");
					serverAddress = new IPAddress(new byte[] { 0, 0, 0, 1 });
				}
				else if (serverName != null)
				{
					try
					{
						serverAddress = ProxySocket.ToEndPoint(Dns.GetHostEntry(HostNameHelper.Normalize(serverName)), serverPort).Address;
					}
					catch (Exception error)
					{
						throw new ProxySocketException(SocksMessages.UnableToResolveHostname, ProxySocketExceptionStatus.NameResolutionFailure, error);
					}
				}
				if (serverAddress.AddressFamily != AddressFamily.InterNetwork)
					throw new ProxySocketException(SocksMessages.IPv6NotSupported, ProxySocketExceptionStatus.ProtocolError);
				byte[] user = Encoding.ASCII.GetBytes(Proxy.UserName ?? "");
				request = new byte[9 + user.Length + name.Length];
				request[0] = 4;
				request[1] = command;
				request[2] = (byte)(serverPort >> 8);
				request[3] = (byte)serverPort;
				serverAddress.GetAddressBytes().CopyTo(request, 4);
				user.CopyTo(request, 8);
				name.CopyTo(request, 9 + user.Length);
			}
			Send(request);
			return ReadReply();
		}

		/// <summary>
		/// SOCKS5 method negotiation (RFC 1928) and user name/password login (RFC 1929).
		/// </summary>
		private void Authenticate()
		{
			bool login = Proxy.UserName != null;
			Send(login ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] reply = Read(2);
			if (reply[0] != 5)
				throw new ProxySocketException(SocksMessages.Socks5NotSupported, ProxySocketExceptionStatus.ProtocolError);
			if (reply[1] == 0)
				return;
			if (reply[1] != 2 || !login)
				throw new ProxySocketException(SocksMessages.NoAcceptableAuthMethod, ProxySocketExceptionStatus.ProtocolError);

			byte[] user = Encoding.UTF8.GetBytes(Proxy.UserName);
			byte[] pass = Encoding.UTF8.GetBytes(Proxy.Password ?? "");
			byte[] request = new byte[3 + user.Length + pass.Length];
			request[0] = 1;
			request[1] = (byte)user.Length;
			user.CopyTo(request, 2);
			request[2 + user.Length] = (byte)pass.Length;
			pass.CopyTo(request, 3 + user.Length);
			Send(request);
			if (Read(2)[1] != 0)
				throw new ProxySocketException(SocksMessages.AuthenticationFailed, ProxySocketExceptionStatus.ProtocolError);
		}

		private IPEndPoint ReadReply()
		{
			if (!this.v5)
			{
				byte[] reply = Read(8);
				if (reply[1] != 90)
					throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, SocksMessages.Socks4RequestFailed, reply[1]), ProxySocketExceptionStatus.ProtocolError);
				byte[] ip = new byte[4];
				Array.Copy(reply, 4, ip, 0, 4);
				return new IPEndPoint(new IPAddress(ip), reply[2] << 8 | reply[3]);
			}

			byte[] head = Read(4);
			if (head[0] != 5)
				throw new ProxySocketException(SocksMessages.InvalidSocks5Response, ProxySocketExceptionStatus.ServerProtocolViolation);
			if (head[1] != 0)
				throw new ProxySocketException(Socks5Error(head[1]), ProxySocketExceptionStatus.ProtocolError);
			switch (head[3])
			{
				case 1:
					byte[] ip = Read(4);
					byte[] port = Read(2);
					return new IPEndPoint(new IPAddress(ip), port[0] << 8 | port[1]);
				case 3:
					Read(Read(1)[0] + 2);
					throw new ProxySocketException(SocksMessages.DomainNameReturned, ProxySocketExceptionStatus.ServerProtocolViolation);
				case 4:
					Read(18);
					throw new ProxySocketException(SocksMessages.IPv6AddressReturned, ProxySocketExceptionStatus.ServerProtocolViolation);
				default:
					throw new ProxySocketException(SocksMessages.UnknownAddressType, ProxySocketExceptionStatus.ServerProtocolViolation);
			}
		}

		private static string Socks5Error(byte code)
		{
			switch (code)
			{
				case 1: return SocksMessages.GeneralServerFailure;
				case 2: return SocksMessages.ConnectionNotAllowed;
				case 3: return SocksMessages.NetworkUnreachable;
				case 4: return SocksMessages.HostUnreachable;
				case 5: return SocksMessages.ConnectionRefused;
				case 6: return SocksMessages.TtlExpired;
				case 7: return SocksMessages.CommandNotSupported;
				case 8: return SocksMessages.AddressTypeNotSupported;
				default: return SocksMessages.UnknownError;
			}
		}

		private delegate void AcceptDelegate();

		private delegate IPEndPoint ListenDelegate(ProxySocketProvider controlSocket);
	}
}
