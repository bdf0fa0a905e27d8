namespace Rebex.Net
{
	/// <include file='ISocket.xml' path='docs/member[@name="ISocket"]/ISocket/*' />
	/// <preliminary/>
	public interface ISocket
	{
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Factory"]/*' />
		ISocketFactory Factory { get; }
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Timeout"]/*' />
		int Timeout { get; set; }
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Available"]/*' />
		int Available { get; }
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Connected"]/*' />
		bool Connected { get; }
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Information"]/*' />
		SocketInformation Information { get; }
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.LocalEndPoint"]/*' />
		System.Net.EndPoint LocalEndPoint { get; }
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.RemoteEndPoint"]/*' />
		System.Net.EndPoint RemoteEndPoint { get; }

		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.GetConnectionState"]/*' />
		SocketState GetConnectionState();

		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Poll"]/*' />
		bool Poll(int microSeconds, SocketSelectMode mode);

		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Connect(endpoint-"]/*' />
		void Connect(System.Net.EndPoint remoteEP);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Connect(string,int)"]/*' />
		void Connect(string serverName, int serverPort);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.BeginConnect(endpoint-,AsyncCallback,object)"]/*' />
		System.IAsyncResult BeginConnect(System.Net.EndPoint remoteEP, System.AsyncCallback callback, object state);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.BeginConnect(string,int,AsyncCallback,object)"]/*' />
		System.IAsyncResult BeginConnect(string serverName, int serverPort, System.AsyncCallback callback, object state);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.EndConnect"]/*' />
		void EndConnect(System.IAsyncResult asyncResult);

		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Listen"]/*' />
		System.Net.EndPoint Listen(ISocket controlSocket);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.BeginListen"]/*' />
		System.IAsyncResult BeginListen(ISocket controlSocket, System.AsyncCallback callback, object state);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.EndListen"]/*' />
		System.Net.EndPoint EndListen(System.IAsyncResult asyncResult);

		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Accept"]/*' />
		ISocket Accept();
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.BeginAccept"]/*' />
		System.IAsyncResult BeginAccept(System.AsyncCallback callback, object state);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.EndAccept"]/*' />
		ISocket EndAccept(System.IAsyncResult asyncResult);

		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Send"]/*' />
		int Send(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags socketFlags);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.BeginSend"]/*' />
		System.IAsyncResult BeginSend(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags socketFlags,
			System.AsyncCallback callback, object state);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.EndSend"]/*' />
		int EndSend(System.IAsyncResult asyncResult);

		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Receive"]/*' />
		int Receive(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags socketFlags);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.BeginReceive"]/*' />
		System.IAsyncResult BeginReceive(byte[] buffer, int offset, int count, System.Net.Sockets.SocketFlags socketFlags,
			System.AsyncCallback callback, object state);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.EndReceive"]/*' />
		int EndReceive(System.IAsyncResult asyncResult);

		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Shutdown"]/*' />
		void Shutdown(System.Net.Sockets.SocketShutdown how);
		/// <include file='ISocket.xml' path='docs/member[@name="ISocket.Close"]/*' />
		void Close();
	}
}
