#pragma warning disable 1591

using System;
using System.ComponentModel;
using System.Windows.Forms;

using System.Threading.Tasks;
using System.Threading;

using Rebex.Net;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Represents a terminal control to be presented on a form.
	/// </summary>
    /// <remarks>
	/// This class represents a complete color terminal simulator. It is derived from <b>TerminalControl</b>
	/// that provides all the emulation logic and terminal interface logic, and simply extends it adding
	/// the connection method.
    /// </remarks>
	public class SshTerminalControl : TerminalControl
	{
		/// <summary>
		/// These constants feed the DefaultValue attributes. The fields below must start at the
		/// same values, or the designer will serialize untouched properties.
		/// </summary>
		private const string DefaultServerName = "";
		private const int DefaultServerPort = 22;
		private const string DefaultUserName = "";
		private const string DefaultUserPassword = "";
		/// <summary>
		/// Created once in the constructor and owned by this control. It is disposed in Dispose.
		/// </summary>
		private readonly Ssh _connection;
        private SshPrivateKey _userPrivateKey;
        private EventHandler _connected;
        private string _serverName = "";
        private int _serverPort = DefaultServerPort;
        private string _userName = "";
        private string _userPassword = "";

        /// <summary>
        /// Constructs a new instance of the <b>SshTerminalControl</b> class.
        /// </summary>
        public SshTerminalControl()
        {
            _connection = new Ssh();
        }

        /// <summary>
        /// Specifies the proxy settings for the terminal connection.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Proxy Proxy
        {
            // Hidden from designer serialization. The proxy lives on the connection, not on the
            // control.
            get { return _connection.Proxy; }
            set { _connection.Proxy = value; }
        }

        /// <summary>
		/// Gets or sets the server address - either a hostname or a dotted string IP address.
        /// </summary>
		[Description("Gets or sets the server address - either a hostname or a dotted string IP address.")]
        [DefaultValue(DefaultServerName)]
        public string ServerName
        {
            get { return _serverName; }
            set
            {
                // Null is rejected, but an empty or blank name is accepted here. Connect rejects
                // it only after trimming.
                if (value == null)
                    throw new ArgumentNullException("value");
                _serverName = value;
            }
        }

        /// <summary>
        /// Gets or sets the server port. Default value is 22.
        /// </summary>
        [Description("Gets or sets the server port. Default value is 22.")]
        [DefaultValue(DefaultServerPort)]
        public int ServerPort
        {
            get { return _serverPort; }
            // No range check here. A port outside 1 to 65535 is rejected only when connecting.
            set { _serverPort = value; }
        }

        /// <summary>
        /// Gets or sets the parameters like ciphers, compression this component should support.
        /// </summary>
        [Browsable(false)]
        public SshParameters ServerParameters
        {
            // Reads and writes the connection's own Settings, so the change applies to the next
            // connect.
            get { return _connection.Settings.SshParameters; }
            set { _connection.Settings.SshParameters = value; }
        }

        /// <summary>
		/// Gets or sets the username to be used to authenticate to the server.
        /// </summary>
		[Description("Gets or sets the username to be used to authenticate to the server.")]
        [DefaultValue(DefaultUserName)]
        public string UserName
        {
            get { return _userName; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _userName = value;
            }
        }

        /// <summary>
        /// Gets or sets the password to be used to authenticate to the server.
        /// </summary>
        [Description("Gets or sets the password to be used to authenticate to the server.")]
        [DefaultValue(DefaultUserPassword)]
        public string UserPassword
        {
            get { return _userPassword; }
            // Unlike ServerName and UserName, null is accepted, and it is passed to Login as it
            // is.
            set { _userPassword = value; }
        }

        /// <summary>
        /// Gets or sets private SSH key for the user.
        /// </summary>
        [Browsable(false)]
        public SshPrivateKey UserPrivateKey
        {
            get { return _userPrivateKey; }
            set { _userPrivateKey = value; }
        }

        /// <summary>
        /// Gets the fingerprint of the connected server.  The fingerprint is valid
        /// only when the connection has been established, otherwise it returns <b>null</b>.
        /// The fingerprint is returned as a hexadecimal string, separated by spaces.
        /// </summary>
        [Browsable(false)]
        public string Fingerprint
        {
            // Null until a connection has been established.
            get { return _connection.Fingerprint; }
        }

		/// <summary>
		/// Not supported. Use <b>ServerName</b> instead.
		/// </summary>
        [Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]	
		public override string Text
		{
			// Only hidden from the editor and property grid. Reading and writing still reach the
			// base Text.
			get { return base.Text; }
			set { base.Text = value; }
		}

        /// <summary>
        /// Gets or sets the log writer used to write debug messages.
        /// </summary>	
        public ILogWriter LogWriter
        {
            get { return _connection.LogWriter; }
            set { _connection.LogWriter = value; }
        }

        /// <summary>
        /// Occurs when the connection has been established.
        /// </summary>
        public event EventHandler Connected
        {
            add
            {
                // Lock-free subscribe: if another thread changed _connected between the read and
                // the exchange, CompareExchange returns the newer value and the loop retries with
                // it.
                EventHandler _orig, _current = this._connected;

                do
                {
                    _orig = _current;
                    _current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this._connected, (EventHandler)Delegate.Combine(_orig, value), _orig);
                } while (_current != _orig);
            }
            remove
            {
                // Same retry loop as add, so a concurrent add and remove cannot lose each other's
                // change.
                EventHandler _orig, _current = this._connected;

                do
                {
                    _orig = _current;
                    _current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this._connected, (EventHandler)Delegate.Remove(_orig, value), _orig);
                } while (_current != _orig);
            }
        }

        /// <summary>
        /// Occurs when the connection has been established.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnConnected(EventArgs e)
        {
            // Copied to a local, so a remove on another thread between the null check and the call
            // cannot leave a null delegate to invoke.
            EventHandler handler = _connected;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <param name="e">Event argument.</param>
        protected override void OnDisconnected(System.EventArgs e)
        {
            // Base handling runs before the connection is closed.
            base.OnDisconnected(e);
            _connection.Disconnect();
        }

        /// <summary>
        /// Releases all resources.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The Ssh object is disposed only when disposing is true. The finalizer path leaves
            // managed objects alone.
            base.Dispose(disposing);
            if(disposing)
                _connection.Dispose();
        }

        #region public

        /// <summary>
        /// <i>Synchronously</i> connects to the SSH server.
        /// Use this method if UserPassword is not set and you want to log in
        /// using a UserPrivateKey.
        /// </summary>
        /// <exception cref="SshException">Connection has already
        /// been attempted. Create new connection.<br/>
        /// -or-<br/>
        /// The server name and/or the port is not specified.<br/>
        /// -or-<br/>
        /// Already connected to the specified server.<br/>
        /// -or-<br/>
        /// Cannot connect to specified server.<br/>
        /// -or-<br/>
        /// Authentication failed.<br/>
        /// -or-<br/>
        /// User canceled connection.<br/>
        /// -or-<br/>
        /// Unknown server.<br/>
        /// -or-<br/>
        /// Failed to obtain server host key from Certificate Store.<br/>
        /// -or-<br/>
        /// Key exchange failed.
        /// </exception>
        [BackgroundOperation(BothStyles = true)]
        public void Connect()
        {
            // Checks run in this order: already connected, then empty host, then invalid host,
            // then port range. BeginConnect and ConnectAsync repeat them, so keep all three in
            // step.
            if (_connection.IsConnected)
                throw new SshException(ErrorText.AlreadyConnected);

            // Only the local copy is trimmed; the stored name keeps its spaces. For example, "
            // host " connects as "host".
            string host = _serverName.Trim();

            if (host.Length == 0)
                throw new SshException("Hostname cannot be empty.");

            if (!ProxySocket.IsValidHost(host))
                throw new SshException("Hostname is invalid.");

            // The valid range is 1 to 65535, so 0, negative ports and 65536 all throw.
            if ((_serverPort <= 0) ||
               (_serverPort > 65535))
                throw new SshException("Port is out of range of valid values.");

            // Runs synchronously on the calling thread, including login and the Connected event.
            Connect(host, _serverPort);
        }

        private void Connect(String host, int port)
        {
            // If the transport connect throws, nothing has been opened yet, so there is nothing to
            // clean up.
            _connection.Connect(host, port);
            bool connected = false;
            try
            {
                // Password and key are both passed, and either may be empty or null.
                _connection.Login(_userName, _userPassword, _userPrivateKey);
                connected = true;
            }
            finally
            {
                // Disconnects only when login failed. The login exception still propagates after
                // this finally block.
                if (!connected)
                    _connection.Disconnect();
            }
            // The terminal is bound only after login succeeded, so a failed login never leaves it
            // bound.
            Bind(_connection);
            // On the asynchronous path this method runs off the UI thread. Invoke marshals
            // Connected to the control's thread and blocks until the handlers return.
            if (this.InvokeRequired)
                this.Invoke(new Action<EventArgs>(this.OnConnected), EventArgs.Empty);
            else
                this.OnConnected(EventArgs.Empty);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Disconnect()
        {
            // Unbind runs even when the connection is already closed.
            Unbind();
            if (_connection.IsConnected)
            {
                _connection.Disconnect();
                OnDisconnected(EventArgs.Empty);
            }
        }
        #endregion
        #region generated

        /// <summary>
        /// The work is started at once through BeginInvoke. The same object serves as the
        /// IAsyncResult that is returned.
        /// </summary>
        private static IAsyncResult SyncAsyncInterop(
            bool finalize,
            SshTerminalControl instanceCallback,
            ParallelMethod method, AsyncCallback callback,
            object state,
            params object[] parameters)
        {
            InvokerAsyncResult instance = new InvokerAsyncResult(finalize, new InvokerAsyncResult.Executor(Execute), instanceCallback, method, null, callback, state, parameters);
            instance.Schedule();
            return instance;
        }

        private static object EndInternal(IAsyncResult result,
            SshTerminalControl instanceCallback,
            string debugName,
            out Exception exception,
            params Enum[] methods)
        {
            // Returns the stored exception instead of throwing it, so callers can map it to a task
            // outcome.
            var common = InvokerAsyncResult.Extract(result, instanceCallback, debugName, methods);
            exception = common.Exception;
            return common.Result;
        }

        private static object EndInternal(IAsyncResult result,
            SshTerminalControl instanceCallback,
            string debugName,
            params Enum[] methods)
        {
            Exception exception;
            // Throwing variant, used by EndConnect.
            object returnValue = EndInternal(result, instanceCallback, debugName, out exception, methods);
            if (exception != null)
                throw exception;
            return returnValue;
        }

        private static bool CanFinalize(object instance, SshTerminalControl.ParallelMethod method)
        {
            return false;
        }

        private static object Execute(object instance, Enum method, object[] parameters)
        {
            // parameters arrive in the order BeginConnect and ConnectAsync pass them: host, then
            // port.
            SshTerminalControl ssh = (SshTerminalControl)instance;
            ParallelMethod m = (ParallelMethod)method;

            switch (m)
            {
                case ParallelMethod.Connect:
                    ssh.Connect((string)parameters[0], (int)parameters[1]);
                    return null;
                default:
                    // Reached only if a ParallelMethod value has no case here.
                    throw new InvalidOperationException("Invalid asynchronous method.");
            }
        }

        private enum ParallelMethod
        {
            /// <summary>
            /// Connect is the only operation dispatched through Execute.
            /// </summary>
            Connect = 0
        }

        #region Convenient asynchronous extension methods for Task and Task<T>

        private static Task<TResult> StartTaskAsync<TResult, TSource>(
            SshTerminalControl instance, ParallelMethod method, ParseResult<TResult, TSource> parseResult, object user, params object[] parameters)
        {
            // user becomes the task's AsyncState.
            var tcs = new TaskCompletionSource<TResult>(user);
            var interop = new
            {
                tcs,

                needFinalization = CanFinalize(instance, method),
                instance,
                method,
                parseResult,
            };

            // Maps the result to the task. Success sets the result, OperationCanceledException
            // cancels the task, and any other exception faults it.
            AsyncCallback callback = (result) =>
            {
                try
                {
                    Exception exception;
                    var inner = EndInternal(result, interop.instance, null, out exception, method);

                    if (exception == null)
                    {
                        TResult returnData;
                        // Without parseResult, the raw value is cast directly. For ConnectAsync
                        // the value is null, cast to object.
                        if (interop.parseResult != null)
                            returnData = interop.parseResult((TSource)inner);
                        else
                            returnData = (TResult)inner;
                        // The Try methods never throw if the task has already completed.
                        interop.tcs.TrySetResult(returnData);
                    }
                    else if (exception is OperationCanceledException)
                        interop.tcs.TrySetCanceled();
                    else
                        interop.tcs.TrySetException(exception);
                }
                catch (OperationCanceledException)
                {
                    // Catches failures from EndInternal or parseResult themselves, such as a bad
                    // cast, so the task never stays pending.
                    interop.tcs.TrySetCanceled();
                }
                catch (Exception uhoh)
                {
                    interop.tcs.TrySetException(uhoh);
                }

                if (interop.needFinalization)
                {
                    // re-observe
                    var x /*ignored*/ = interop.tcs.Task.Exception;
                }
            };

            var ia = SyncAsyncInterop(true, interop.instance, interop.method, callback, user, parameters);
            return interop.tcs.Task;
        }

        private static Task<TResult> StartTaskAsync<TResult>(
            SshTerminalControl instance, ParallelMethod method, object user, params object[] parameters)
        {
            return StartTaskAsync<TResult, TResult>(instance, method, null, user, parameters);
        }

        #endregion
        #region interop methods: Connect

        /// <summary>
        /// Hidden Begin/End pair. The validation below must match Connect() and ConnectAsync.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public IAsyncResult BeginConnect(AsyncCallback callback, object state)
        {
            if (_connection.IsConnected)
                throw new SshException(ErrorText.AlreadyConnected);

            string host = _serverName.Trim();

            if (host.Length == 0)
                throw new SshException("Hostname cannot be empty.");

            if (!ProxySocket.IsValidHost(host))
                throw new SshException("Hostname is invalid.");

            if ((_serverPort <= 0) ||
               (_serverPort > 65535))
                throw new SshException("Port is out of range of valid values.");

            // Passes the trimmed host, so Execute connects to the same value that was validated.
            return SyncAsyncInterop(false, /*ssh*/this, /*method*/ParallelMethod.Connect, callback, state, host, _serverPort);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public void EndConnect(IAsyncResult asyncResult)
        {
            // Rethrows any failure from the background connect and discards the null return value.
            object ignored = EndInternal(asyncResult, (SshTerminalControl)this, "Connect", ParallelMethod.Connect);
        }

        /// <summary>
        /// Invalid state or input throws here, synchronously, instead of coming back as a faulted
        /// task.
        /// </summary>
        public Task ConnectAsync(object state = null)
        {
			if (_connection.IsConnected)
				throw new SshException(ErrorText.AlreadyConnected);

			string host = _serverName.Trim();

			if (host.Length == 0)
				throw new SshException("Hostname cannot be empty.");

			if (!ProxySocket.IsValidHost(host))
				throw new SshException("Hostname is invalid.");

			if ((_serverPort <= 0) ||
			   (_serverPort > 65535))
				throw new SshException("Port is out of range of valid values.");

			// The task result is always null; only completion, fault or cancellation carry
			// meaning.
			return StartTaskAsync<object>(this, ParallelMethod.Connect, state, host, _serverPort );
        }
        #endregion
        #endregion

        #region generated helper classes

        /// <summary>
        /// TResult is covariant, so a parser returning a derived type fits.
        /// </summary>
        private delegate TResult ParseResult<out TResult, TSource>(TSource source);

        #endregion
    }
}
