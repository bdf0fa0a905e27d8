/*
 * Presents a TCP/IP tunnel channel on an SSH session through the ISocket interface, so code
 * written against sockets can read and write through the tunnel. An instance either wraps an
 * existing channel or holds only a session, in which case a Connect call opens the tunnel and
 * stores the channel. Transfer, state and close calls go to that channel. Asynchronous connects
 * run the synchronous Connect overloads through AsyncMethodCall, using MethodInfo handles built
 * once in the static constructor, and EndConnect rewraps any failure as SshException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace Rebex.Net
{
    internal class SshTunnelSocket : ISocket
    {
        /// <summary>
        /// Opens tunnels and supplies the timeout and socket factory; it is fixed at construction.
        /// </summary>
        private readonly SshSession _session;
        /// <summary>
        /// Null until Connect runs when built from a session alone; Connected and
        /// GetConnectionState treat null as not connected, while Send and Receive throw
        /// InvalidOperationException.
        /// </summary>
        private SshChannel _channel;

        #region method infos

        /// <summary>
        /// Handles to the public Connect overloads, found by exact parameter types, so
        /// AsyncMethodCall can invoke the matching overload on this instance.
        /// </summary>
        private static readonly MethodInfo _connectEndPoint;
        private static readonly MethodInfo _connectTwo;

        /// <summary>
        /// Runs once before the type is first used, so every BeginConnect shares these lookups
        /// instead of reflecting on each call.
        /// </summary>
        static SshTunnelSocket()
        {
            Type me = typeof(SshTunnelSocket);
            _connectEndPoint = me.GetMethod("Connect", new[] { typeof(EndPoint) });
            _connectTwo = me.GetMethod("Connect", new[] { typeof(string), typeof(int) });
        }

        #endregion

        #region ctor

        internal SshTunnelSocket(SshSession session)
        {
            _session = session;
        }

        /// <summary>
        /// The session is taken from the channel so Factory and Timeout behave as with the session
        /// constructor.
        /// </summary>
        internal SshTunnelSocket(SshChannel channel)
        {
            _session = channel.Session;
            _channel = channel;
        }

        #endregion

        #region properties

        public ISocketFactory Factory
        {
            get { return _session.ToSocketFactory(); }
        }

        /// <summary>
        /// Reads the session's timeout; assigned values are discarded, so this socket always
        /// reports the session's value.
        /// </summary>
        public int Timeout
        {
            get { return _session.Timeout; }
            set { }
        }

        public int Available
        {
            get
            {
                // Returns at once, as a socket's Available does: the buffered bytes, or else those
                // of the channel traffic that has arrived, processed without waiting for more.
                int available = _channel.Available;
                return available > 0 ? available : _channel.GetAvailable();
            }
        }

        public bool Connected
        {
            get
            {
                if (_channel == null)
                    return false;

                // Buffered data counts as connected even after the channel state leaves Connected,
                // so a caller can still drain bytes that arrived earlier.
                if (_channel.Available > 0)
                    return true;

                return _channel.State == SshChannelState.Connected;
            }
        }

        /// <summary>
        /// Returns null, as do both endpoint properties below; callers must handle null here.
        /// </summary>
        SocketInformation ISocket.Information
        {
            get { return null; }
        }

        public EndPoint LocalEndPoint
        {
            get { return null; }
        }

        public EndPoint RemoteEndPoint
        {
            get { return null; }
        }

        #endregion

        #region state

        /// <summary>
        /// Follows the same steps as Connected: a null channel gives NotConnected, and pending data
        /// or a Connected channel state gives Connected.
        /// </summary>
        public SocketState GetConnectionState()
        {
            if (_channel == null)
                return SocketState.NotConnected;

            if (_channel.Available > 0)
                return SocketState.Connected;

            if (_channel.State == SshChannelState.Connected)
                return SocketState.Connected;

            return SocketState.NotConnected;
        }

        public bool Poll(int microSeconds, SocketSelectMode mode)
        {
            return _channel.Poll(microSeconds, mode);
        }

        #endregion

        #region connect

        public void Connect(EndPoint remoteEP)
        {
            IPEndPoint ipEndPoint = remoteEP as IPEndPoint;
            if (ipEndPoint == null)
                throw new ArgumentException("Only IPEndPoint is supported at the moment.");

            _channel = _session.OpenTcpIpTunnel(ipEndPoint.Address.ToString(), ipEndPoint.Port);
        }

        public void Connect(string serverName, int serverPort)
        {
            _channel = _session.OpenTcpIpTunnel(serverName, serverPort);
        }

        /// <summary>
        /// The endpoint type is checked here, so an unsupported endpoint fails at once on the
        /// calling thread. remoteEP is then handed to AsyncMethodCall as the only argument of the
        /// EndPoint overload, along with callback and state.
        /// </summary>
        public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
        {
            IPEndPoint ipEndPoint = remoteEP as IPEndPoint;
            if (ipEndPoint == null)
                throw new ArgumentException("Only IPEndPoint is supported at the moment.");

            AsyncMethodCall call = new AsyncMethodCall(this, _connectEndPoint, callback, state, new object[] { remoteEP });
            call.Begin();
            return call;
        }

        public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
        {
            AsyncMethodCall call = new AsyncMethodCall(this, _connectTwo, callback, state, new object[] { serverName, serverPort });
            call.Begin();
            return call;
        }

        /// <summary>
        /// Passes the result and the EndPoint overload's MethodInfo to EndInvoke; any failure
        /// stored in the call surfaces here as SshException.
        /// </summary>
        public void EndConnect(IAsyncResult asyncResult)
        {
            EndInvoke(this, asyncResult, _connectEndPoint);
        }

        #endregion

        #region unsupported

        public IAsyncResult BeginListen(ISocket controlSocket, AsyncCallback callback, object state)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        public EndPoint EndListen(IAsyncResult asyncResult)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        public ISocket EndAccept(IAsyncResult asyncResult)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Asynchronous send and receive are not offered; use the blocking Send and Receive
        /// instead.
        /// </summary>
        public IAsyncResult BeginSend(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            throw new NotSupportedException("The method or operation is not supported.");
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            throw new NotSupportedException("The method or operation is not supported.");
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        public EndPoint Listen(ISocket controlSocket)
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        public ISocket Accept()
        {
            throw new NotSupportedException("The method or operation is not implemented.");
        }

        #endregion

        #region transfer

        /// <summary>
        /// socketFlags is ignored; the byte range goes to the channel, and the channel's count is
        /// returned unchanged.
        /// </summary>
        public int Send(byte[] buffer, int offset, int count, SocketFlags socketFlags)
        {
            if (_channel == null)
                throw new InvalidOperationException("Socket is not connected.");

            return _channel.Send(buffer, offset, count);
        }

        public int Receive(byte[] buffer, int offset, int count, SocketFlags socketFlags)
        {
            if (_channel == null)
                throw new InvalidOperationException("Socket is not connected.");

            return _channel.Receive(buffer, offset, count);
        }

        /// <summary>
        /// Does nothing; Close is what ends the channel, if one was opened.
        /// </summary>
        public void Shutdown(SocketShutdown how)
        {
        }

        public void Close()
        {
            if (_channel != null)
                _channel.Close();
        }

        #endregion

        #region helpers

        /// <summary>
        /// A normal result from End is returned as is. An Exception result is thrown again as a new
        /// SshException that keeps the original message and holds the original as its inner
        /// exception. An SshException keeps its Reason and Remote flag; any other error gets
        /// Unspecified with Remote false.
        /// </summary>
        private static object EndInvoke(object target, IAsyncResult asyncResult, MethodInfo method)
        {
            // asyncResult is expected to be the AsyncMethodCall returned by BeginConnect.
            AsyncMethodCall call = asyncResult as AsyncMethodCall;
            object result = call.End(target, method);

            Exception error = result as Exception;
            if (error != null)
            {
                SshException sshError = error as SshException;
                if (sshError != null)
                    throw new SshException(sshError.Reason, sshError.Remote, error.Message, error);

                throw new SshException(SshDisconnectReason.Unspecified, false, error.Message, error);
            }

            return result;
        }

        #endregion
    }
}
