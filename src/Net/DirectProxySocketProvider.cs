/*
 * Opens direct socket connections with no proxy in between, and can listen for and accept one
 * incoming connection on the local address of a control connection. The Begin methods wrap the
 * synchronous Connect, Listen and Accept in AsyncMethodCall objects tagged with a method name.
 * EndCall checks that tag, finishes the call and turns any captured error into a
 * ProxySocketException. Listen must run before Accept, because Accept uses the listenSocket field
 * that Listen creates.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;

namespace Rebex.Net
{
	/// <summary>
	/// Implementation of GSS ProxySocket interface for client socket (using IP protocol).
	/// </summary>
	internal class DirectProxySocketProvider : ProxySocketProvider
	{
		/// <exclude />
		public DirectProxySocketProvider()
		{
		}



		//
		// helper methods
		//

		internal static IAsyncResult BeginCall(AsyncCallback callback, object state, string methodName, Delegate method, params object[] args)
		{
			if (args == null)
			{
				// A params call given a null array is replaced by one null argument.
				args = new object[1];
			}

			AsyncMethodCall call = new AsyncMethodCall(methodName, method, callback, state, args);
			call.Begin();
			return call;
		}

		internal static object EndCall(IAsyncResult asyncResult, string methodName)
		{
			AsyncMethodCall call = asyncResult as AsyncMethodCall;
			// The name check rejects a result from another Begin method, such as a BeginAccept
			// result passed to EndConnect, even though both are AsyncMethodCall objects.
			if (call == null || call.MethodName != methodName)
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", methodName), "asyncResult");
			}
			CompleteAsyncCall(call);

			object result = call.End();
			// An Exception result is treated as the wrapped method's failure and thrown on the
			// caller's thread.
			Exception error = result as Exception;
			if (error != null)
			{
				ProxySocketException proxyError = error as ProxySocketException;
				if (proxyError != null)
				{
					// A new exception with the same message, status and error code is thrown, with
					// the original kept as its inner exception.
					throw new ProxySocketException(proxyError.Message, proxyError.Status, proxyError.ErrorCode, proxyError);
				}
				else
				{
					throw new ProxySocketException("Asynchronous call exception.", ProxySocketExceptionStatus.AsyncError, error);
				}
			}

			return result;
		}



		//
		// async interface
		//

		/// <exclude />
		public override IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
		{
			// With a non-null serverName, Connect resolves the name and ignores the IPAddress.None
			// argument.
			return BeginCall(callback, state, "Connect", new ConnectDelegate(Connect), new object[] { serverName, IPAddress.None, serverPort });
		}


		/// <exclude />
		public override IAsyncResult BeginConnect(IPEndPoint remoteEndPoint, AsyncCallback callback, object state)
		{
			// A null name makes Connect use this address and port directly, without DNS.
			return BeginCall(callback, state, "Connect", new ConnectDelegate(Connect), new object[] { null, remoteEndPoint.Address, remoteEndPoint.Port });
		}


		/// <exclude />
		public override IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return BeginCall(callback, state, "Accept", new AcceptDelegate(Accept), new object[0]);
		}


		/// <exclude />
		public override IAsyncResult BeginListen(ProxySocketProvider controlSocket, AsyncCallback callback, object state)
		{
			return BeginCall(callback, state, "Listen", new ListenDelegate(Listen), new object[] { controlSocket });
		}


		/// <exclude />
		public override void EndConnect(IAsyncResult asyncResult)
		{
			EndCall(asyncResult, "Connect");
		}

		/// <exclude />
		public override void EndAccept(IAsyncResult asyncResult)
		{
			EndCall(asyncResult, "Accept");
		}

		/// <exclude />
		public override IPEndPoint EndListen(IAsyncResult asyncResult)
		{
			// Listen's return value comes back as the call's object result.
			return (IPEndPoint)EndCall(asyncResult, "Listen");
		}



		//
		// connect / accept / close
		//

		internal void Connect(string serverName, IPAddress serverAddress, int serverPort)
		{
			IPEndPoint endPoint;
			if (serverName != null)
			{
				IPHostEntry hostEntry;
				try
				{
					// Failures in normalization or lookup are both reported as
					// NameResolutionFailure.
					serverName = HostNameHelper.Normalize(serverName);
					hostEntry = System.Net.Dns.GetHostEntry(serverName);
				}
				catch (Exception error)
				{
					throw new ProxySocketException(error.Message, ProxySocketExceptionStatus.NameResolutionFailure, error);
				}
				endPoint = ProxySocket.ToEndPoint(hostEntry, serverPort);
			}
			else
			{
				endPoint = new IPEndPoint(serverAddress, serverPort);
			}

			// The socket's address family follows the target endpoint, so IPv4 and IPv6 targets
			// get matching sockets.
			SetSocket(CreateSocket(endPoint.AddressFamily), true);

			try
			{
				// Socket errors go through the SocketException overload; any other error keeps
				// only its message and is wrapped as its inner exception.
				InnerSocket.Connect(endPoint);
			}
			catch (SocketException error)
			{
				throw new ProxySocketException(error, ProxySocketExceptionStatus.ConnectFailure);
			}
			catch (Exception error)
			{
				throw new ProxySocketException(error.Message, ProxySocketExceptionStatus.ConnectFailure, error);
			}
		}

		#region Listen methods

		private Socket listenSocket;


		public IPEndPoint Listen(ProxySocketProvider controlSocket)
		{
			try
			{
				// The listener is bound to the same local address as the control connection; only
				// the address, not the port, is passed to the Binder.
				IPEndPoint localEndPoint = (IPEndPoint)controlSocket.InnerSocket.LocalEndPoint;

				// create socket
				listenSocket = CreateSocket(localEndPoint.AddressFamily);

				this.Binder.Bind(listenSocket, localEndPoint.Address);

				// listen
				listenSocket.Listen(0);

				// return local endpoint
				return (IPEndPoint)listenSocket.LocalEndPoint;
			}
			catch (SocketException error)
			{
				throw new ProxySocketException(error);
			}
		}

		public void Accept()
		{
			try
			{
				// accept
				Socket acceptedSocket = listenSocket.Accept();
				// The accepted socket becomes this provider's socket, and the listener is then
				// closed, so each Listen serves one connection.
				SetSocket(acceptedSocket, false);

				// close listen socket
				listenSocket.Close();
			}
			catch (SocketException error)
			{
				throw new ProxySocketException(error);
			}
		}

		/// <exclude />
		public override void CloseListener()
		{
			// Does nothing if Listen has not created a listener yet.
			if (listenSocket != null) listenSocket.Close();
		}
		#endregion

		/// <summary>
		/// These delegate types match the synchronous methods so that BeginCall can invoke them
		/// through AsyncMethodCall.
		/// </summary>
		private delegate void ConnectDelegate(string serverName, IPAddress serverAddress, int serverPort);

		private delegate void AcceptDelegate();

		private delegate IPEndPoint ListenDelegate(ProxySocketProvider controlSocket);
	}
}
