namespace Rebex.Net
{
	using System;
	using System.Net;
	using System.Net.Sockets;

	/// <summary>
	/// Base of the ways a ProxySocket reaches its server (directly, later through proxies): it
	/// connects, listens and accepts, and holds the resulting .NET socket.
	/// </summary>
	internal abstract class ProxySocketProvider
	{
		private Socket innerSocket;
		private readonly SocketBinder binder = new SocketBinder();
		private int timeout;

		/// <summary>
		/// The connected (or accepted) socket; null before.
		/// </summary>
		internal Socket InnerSocket
		{
			get { return this.innerSocket; }
		}

		protected SocketBinder Binder
		{
			get { return this.binder; }
		}

		/// <summary>
		/// Send and receive timeout in milliseconds for the sockets this provider creates; 0 or
		/// less waits forever.
		/// </summary>
		public int Timeout
		{
			get { return this.timeout; }
			set
			{
				this.timeout = value;
				if (this.innerSocket != null)
					ApplyTimeout(this.innerSocket);
			}
		}

		/// <summary>
		/// Takes socket as the inner socket, closing the previous one; a socket this provider
		/// created also gets its timeouts.
		/// </summary>
		protected void SetSocket(Socket socket, bool created)
		{
			if (this.innerSocket != null && this.innerSocket != socket)
				this.innerSocket.Close();
			this.innerSocket = socket;
			if (created)
				ApplyTimeout(socket);
		}

		private void ApplyTimeout(Socket socket)
		{
			int value = this.timeout > 0 ? this.timeout : 0;
			socket.ReceiveTimeout = value;
			socket.SendTimeout = value;
		}

		protected static Socket CreateSocket(AddressFamily addressFamily)
		{
			return new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
		}

		/// <summary>
		/// Waits until an asynchronous call of this provider has finished.
		/// </summary>
		protected static void CompleteAsyncCall(AsyncMethodCall call)
		{
			call.AsyncWaitHandle.WaitOne();
		}

		public abstract IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state);
		public abstract IAsyncResult BeginConnect(IPEndPoint remoteEndPoint, AsyncCallback callback, object state);
		public abstract void EndConnect(IAsyncResult asyncResult);

		public abstract IAsyncResult BeginListen(ProxySocketProvider controlSocket, AsyncCallback callback, object state);
		public abstract IPEndPoint EndListen(IAsyncResult asyncResult);

		public abstract IAsyncResult BeginAccept(AsyncCallback callback, object state);
		public abstract void EndAccept(IAsyncResult asyncResult);

		public abstract void CloseListener();

		/// <summary>
		/// Closes the inner socket and any listener.
		/// </summary>
		public void Close()
		{
			CloseListener();
			if (this.innerSocket != null)
				this.innerSocket.Close();
		}
	}
}
