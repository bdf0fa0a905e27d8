using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net.Sockets;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Security;


namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Terminal that is operated programmatically (in the background) without UI.
	/// </summary>
	/// <remarks>
	/// 	<para>To use the terminal, follow these steps:
	///</para>
	/// 	<list type="number">
	///		<item>Create a channel (SSH, serial, telnet).</item>
	///		<item>Create a <see cref="VirtualTerminal"/> instance with dimensions matching the channel.</item>
	///		<item>Bind the terminal to the channel using <see cref="Bind(IShellChannelFactory)"/>.</item>
	///	</list>
	///</remarks>
	public sealed class VirtualTerminal : ITerminalSession, ITerminal, IDisposable, IScreenOwner
	{
		private readonly object _operationLock;
		private bool _isDisposed;

		private readonly TerminalEmulationAdapter _connection;

		private readonly TerminalScreenBuffer _session;

		private readonly Scripting _scripting;

		private readonly TerminalScreen _screen;
		private readonly StringBuilder _dataReceived;

		private string _receivedData;
		private TerminalFont _terminalFont;
		private TerminalOptions _terminalOptions;
		private TextWriter _recorder;

		private ILogWriterProvider _logWriterProvider;

		/// <summary>
		/// Stands in for a successful match on a plain string response, since Expect(string) only
		/// reads Success and a Match has no public constructor.
		/// </summary>
		private readonly Match matchOne = new Regex("1").Match("1");

		/// <summary>
		/// Initializes a new instance of the <see cref="VirtualTerminal"/> class.
		/// </summary>
		/// <param name="columns">The number of columns.</param>
		/// <param name="rows">The number of rows.</param>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="columns"/> is less than or equal to zero or greather or equal to 1024.<br/> -or- <br/><paramref name="rows"/> is less than or equal to zero or greater or equal to 1024.</exception>
		public VirtualTerminal(int columns, int rows)
			: this(columns, rows, 0)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VirtualTerminal"/> class.
		/// </summary>
		/// <param name="columns">The number of columns.</param>
		/// <param name="rows">The number of rows.</param>
		/// <param name="historyMaxLength">Maximum history length (0..1000).</param>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="columns"/> is less than or equal to zero or greather or equal to 1024.<br/> -or- <br/><paramref name="rows"/> is less than or equal to zero or greater or equal to 1024.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="historyMaxLength"/> is less than 0.</exception>
		public VirtualTerminal(int columns, int rows, int historyMaxLength)
		{
			// This check runs before any member is built, so a bad size leaves nothing half set
			// up.
			ValidateSize(columns, rows);

			if (historyMaxLength < 0)
				throw ExceptionTools.CreateArgumentOutOfRangeException("historyMaxLength", historyMaxLength, "Argument is out of range of valid values.");

			// Values above 1000 are quietly lowered to 1000 instead of being rejected. Only
			// negative values throw.
			if (historyMaxLength > 1000)
				historyMaxLength = 1000;

			// initialize members
			_operationLock = new object();

			_session = new TerminalScreenBuffer(
				TerminalGraphics.Create(),
				null,
				this,
				columns,
				rows,
				null
			) { OI = historyMaxLength };

			_connection = new TerminalEmulationAdapter();

			_scripting = new Scripting(_connection, this, _session);

			_dataReceived = new StringBuilder();
			// The screen is created after the scripting object because it reads that object's
			// character set.
			_screen = new TerminalScreen(_session, this.Scripting.Receiving.U);

			// Setting this through the property runs Validate and hands the options to scripting,
			// connection, session and screen, which must all exist by this point.
			this.Options = new TerminalOptions();

			_terminalFont = Rebex.TerminalEmulation.TerminalFont.FontX;
		}

		/// <summary>
		/// Occurs when the client application requests window dimensions change.
		/// </summary>
		public event RemoteResizeEventHandler RemoteResize;

		/// <summary>
		/// Occurs when a terminal action was requested by the connected application.
		/// </summary>
		public event ActionRequestEventHandler ActionRequested;

		/// <summary>
		/// A resize request raises RemoteResize first, and then ActionRequested is raised for every
		/// action, the resize included.
		/// </summary>
		void IScreenOwner.CH(ActionRequestEventArgs e)
		{
			// raise event
			switch (e.Action)
			{
				case RequestedAction.ResizeScreen:
					RemoteResizeEventHandler remoteResize = RemoteResize;
					if (remoteResize != null)
						remoteResize(this, new RemoteResizeEventArgs(e.Number, e.Number2));
					break;
			}

			ActionRequestEventHandler actionRequested = ActionRequested;
			if (actionRequested != null)
				actionRequested(this, e);
		}

		void IScreenOwner.BH()
		{
			// no code in virtual terminal
		}

		void IScreenOwner.AH()
		{
			// no code in virtual terminal
		}

		void IScreenOwner.DH()
		{
			// no code in virtual terminal
		}

		/// <summary>
		/// Answers a query from the engine with fixed values: secondary becomes 11 when it arrives
		/// as 3 and 10 otherwise, and help is always 0.
		/// </summary>
		void IScreenOwner.EH(ref int help, ref int secondary)
		{
			if (secondary == 3)
			{
				secondary = 11;
				help = 0;
			}
			else
			{
				secondary = 10;
				help = 0;
			}
		}

		/// <summary>
		/// Occurs when data arrived.
		/// </summary>
		public event DataReceivedEventHandler DataReceived
		{
			add { _scripting.DataReceived += value; }
			remove { _scripting.DataReceived -= value; }
		}

		/// <summary>
		/// Occurs when channel disconnected.
		/// </summary>
		public event EventHandler Disconnected;

		internal void OnDisconnected(EventArgs e)
		{
			EventHandler disconnected = Disconnected;
			if (disconnected != null)
				disconnected(this, e);
		}

		#region TerminalAdapter implementation

		void ITerminalSession.NotifyDisconnected()
		{
			OnDisconnected(EventArgs.Empty);
		}

		/// <summary>
		/// A fault from the adapter is thrown again on the calling thread. No fault event is
		/// raised.
		/// </summary>
		void ITerminalSession.ReportError(Exception exception)
		{
			throw exception;
		}

		#endregion

		internal static void ValidateSize(int columns, int rows)
		{
			if (columns <= 0 || columns >= 1024)
				throw ExceptionTools.CreateArgumentOutOfRangeException("columns", columns, "Argument is out of range of valid values.");
			if (rows <= 0 || rows >= 1024)
				throw ExceptionTools.CreateArgumentOutOfRangeException("rows", rows, "Argument is out of range of valid values.");
		}

		private void CheckState()
		{
			if (_isDisposed)
				throw new ObjectDisposedException("VirtualTerminal");
		}

		/// <summary>
		/// Gets a value indicating whether this instance is disposed.
		/// </summary>
		/// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
		public bool IsDisposed
		{
			get { return _isDisposed; }
		}

		/// <summary>
		/// Releases all resources used by this <see cref="VirtualTerminal"/> instance.
		/// </summary>
		public void Dispose()
		{
			// Calling Dispose again is harmless: resources are released only the first time.
			if (!_isDisposed)
			{
				_isDisposed = true;
				_session.WK();
				_connection.DB();
			}
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// History buffer length (0..HistoryMaxLength).
		/// </summary>
		[Description("History buffer length (0..HistoryMaxLength).")]
		public int HistoryLength
		{
			get
			{
				return _session.NI;
			}
		}

		/// <summary>
		/// Gets the size of the cell.
		/// </summary>
		/// <value>The size of the cell.</value>
		public Size CellSize
		{
			get { return new Size(_terminalFont.Width, _terminalFont.Height); }
		}

		/// <summary>
		/// Gets the screen that contains all visible characters.
		/// </summary>
		/// <value>The screen.</value>
		public TerminalScreen Screen
		{
			get { return _screen; }
		}

		/// <summary>
		/// Gets the <see cref="T:Rebex.TerminalEmulation.Scripting"/> object.
		/// </summary>
		/// <value>Scripting object.</value>
		public Scripting Scripting
		{
			get { return _scripting; }
		}

		/// <summary>
		/// Gets or sets the terminal font (and its size).
		/// </summary>
		/// <value>The terminal font.</value>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is <b>null</b>.</exception>
		public TerminalFont TerminalFont
		{
			get { return _terminalFont; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				CheckState();

				_terminalFont = value;
			}
		}

		/// <summary>
		/// Gets or sets the color palette of 16 colors that are used to display colored text.
		/// </summary>
		/// <value>The terminal color palette.</value>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is <b>null</b>.</exception>
		public TerminalPalette Palette
		{
			get
			{
				return _session.JL;
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				CheckState();

				_session.JL = value;
			}
		}

		/// <summary>
		/// Gets or sets the terminal options.
		/// </summary>
		/// <value>Terminal options.</value>
		public TerminalOptions Options
		{
			get { return _terminalOptions; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				CheckState();

				// Assigning the same instance again is ignored, so changes made to that object
				// after it was set are not reapplied.
				if (value == _terminalOptions)
					return;

				// The validated result is what gets stored and spread to every component, so all
				// of them share one instance.
				_terminalOptions = value.Validate();
				_scripting.SetTerminalOptions(_terminalOptions);
				_connection.SetOptions(_terminalOptions);
				_session.XK(_terminalOptions);
				_screen.ApplyOptions(_terminalOptions);
			}
		}

		/// <summary>
		/// Gets or sets the recorder.
		/// </summary>
		/// <value>The recorder.</value>
		/// <remarks>
		/// Recorder is a text stream where all incoming/outcoming is converted to text and recorded
		/// as a log. For binary capture of the textual content of the screen, use Save() method of
		/// this class.
		/// </remarks>
		public TextWriter Recorder
		{
			get { return _recorder; }
			set
			{
				_recorder = value;
				_scripting.SetEmulationShouldLog(value);
			}
		}

		internal void SetScreen(IScreen screen)
		{
			// The screen is sized to match the session before it is attached, so it never renders
			// with the wrong dimensions.
			screen.Resize(_session.KG, _session.LG);
			_session.DL = screen;
		}

		/// <summary>
		/// Gets the data received from the server using the Process method.
		/// </summary>
		/// <value>The received data.</value>
		[Obsolete("ReceivedData is deprecated, please use Scripting.ReceivedData instead.")]
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public string ReceivedData
		{
			get { return _receivedData; }
		}

		/// <summary>
		/// Sets the screen size.
		/// </summary>
		/// <param name="columns">The columns (1-1024).</param>
		/// <param name="rows">The rows (1-1024).</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="columns"/> is less than or equal to zero or greather or equal to 1024.<br/> -or- <br/><paramref name="rows"/> is less than or equal to zero or greater or equal to 1024.</exception>
		public void SetScreenSize(int columns, int rows)
		{
			// The bounds match ValidateSize: from 1 to 1023 inclusive, even though the doc says
			// 1024.
			if (columns <= 0 || columns >= 1024)
				throw ExceptionTools.CreateArgumentOutOfRangeException("columns", columns, "Argument is out of range of valid values.");
			if (rows <= 0 || rows >= 1024)
				throw ExceptionTools.CreateArgumentOutOfRangeException("rows", rows, "Argument is out of range of valid values.");

			CheckState();

			_session.FL(columns, rows);
		}

		ILogWriterProvider ITerminalSession.LogWriterProvider
		{
			get { return _logWriterProvider; }
		}

		void ITerminalSession.Log(LogLevel level, string prefix, string message, byte[] buffer, int offset, int count)
		{
			ILogWriterProvider provider = _logWriterProvider;
			ILogWriter logWriter = (provider != null) ? provider.LogWriter : null;
			// Writes only when a log writer is present and its level allows this message. It is
			// null until Bind and null again after Unbind.
			if (logWriter != null && logWriter.Level <= level)
				logWriter.Write(level, GetType(), 0, prefix, message, buffer, offset, count);
		}

		void ITerminalSession.Log(LogLevel level, string prefix, string formatString, params object[] args)
		{
			ILogWriterProvider provider = _logWriterProvider;
			ILogWriter logWriter = (provider != null) ? provider.LogWriter : null;
			if (logWriter != null && logWriter.Level <= level)
			{
				// Format is called only when arguments are given, so a message holding literal
				// braces and no arguments is not parsed as a format string.
				string message = (args == null || args.Length == 0) ? formatString : String.Format(formatString, args);
				logWriter.Write(level, GetType(), 0, prefix, message);
			}
		}

		/// <summary>
		/// Synchronously binds the terminal to the server.
		/// </summary>
		/// <param name="factory">The factory.</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="TerminalException"/>
		/// <exception cref="ArgumentNullException"><paramref name="factory"/> is <b>null</b>.</exception>
		[BackgroundOperation(BothStyles = true)]
		public void Bind(IShellChannelFactory factory)
		{
			if (factory == null)
				throw new ArgumentNullException("factory");

			CheckState();

			// This first check lets a wrong call fail before the lock is taken. DoBind checks
			// again under the lock, because another thread may bind in between.
			if (_connection.U)
				throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The terminal is already bound to a channel.");

			DoBind(factory);
		}

		private void DoBind(IShellChannelFactory factory)
		{

			lock (_operationLock)
			{
				CheckState();

				// recheck state after locking
				if (_connection.U)
					throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The terminal is already bound to a channel.");

				// create channel
				ShellChannel channel = factory.CreateShellChannel(_terminalOptions, _session.KG, _session.LG);

				// bind terminal to channel
				_connection.Bind(channel);

				// Logging works only when the factory also implements ILogWriterProvider; in every
				// other case it stays off.
				_logWriterProvider = factory as ILogWriterProvider;
			}
		}

		/// <summary>
		/// Unbinds the terminal from the channel.
		/// </summary>
		public void Unbind()
		{
			lock (_operationLock)
			{
				CheckState();

				if (_connection.U)
				{
					// Unbinding while not connected is allowed, and it still clears the log
					// provider.
					_connection.DB();
				}

				_logWriterProvider = null;
			}
		}

		#region Pattern matching

		/// <summary>
		/// Waits for the data that contains the specified response. Reading of data is not blocking-free; it lasts maximumWaitTime.
		/// </summary>
		/// <param name="response">The response.</param>
		/// <param name="maximumWaitTime">Maximum wait time milliseconds.</param>
		/// <returns>True if response is received, false otherwise.</returns>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="response"/> is <b>null</b>.</exception>
		/// <exception cref="ArgumentException"><paramref name="response"/> is zero-length string.</exception>
		[Obsolete("Expect is deprecated, please use Scripting.WaitFor with ScriptEvents.FromString instead.")]
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public bool Expect(string response, int maximumWaitTime)
		{
			if (response == null)
				throw new ArgumentNullException("response", "String cannot be null.");

			if (response.Length == 0)
				throw new ArgumentException("String cannot have zero length.", "response");

			return ExpectInternal(response, null, maximumWaitTime).Success;
		}

		/// <summary>
		/// Waits for the data that matches the specified regular expression pattern. Reading of data is not blocking-free; it lasts maximumWaitTime.
		/// </summary>
		/// <param name="pattern">The regular expression pattern.</param>
		/// <param name="maximumWaitTime">Maximum wait time milliseconds.</param>
		/// <returns>The match. Use Match.Success property to determine whether the pattern was found.</returns>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="pattern"/> is <b>null</b>.</exception>
		[Obsolete("Expect is deprecated, please use Scripting.WaitFor with ScriptEvents.FromRegex instead.")]
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public Match Expect(Regex pattern, int maximumWaitTime)
		{
			if (pattern == null)
				throw new ArgumentNullException("pattern");

			return ExpectInternal(null, pattern, maximumWaitTime);
		}

		private Match ExpectInternal(string response, Regex pattern, int maximumWaitTime)
		{
			CheckState();

			// clear data
			_receivedData = string.Empty;

			// Text kept over from an earlier call is checked first, so a response that has already
			// arrived is found without waiting on the channel.
			Match match = ExpectInternal(response, pattern, false);
			if (match.Success)
				return match;

			if (!_connection.U)
				return Match.Empty;

			if (maximumWaitTime < 0)
				maximumWaitTime = 0;

			// Environment.TickCount wraps around, but subtracting two int values still gives the
			// right elapsed span as long as the wait is under about 24.8 days.
			int selecttimeout = Environment.TickCount + maximumWaitTime;

			for (; ; )
			{
				// Each pass waits only for the time left, so the whole call stays within
				// maximumWaitTime no matter how many small chunks come in.
				int currtimeout = selecttimeout - Environment.TickCount;
				if (currtimeout < 0)
					currtimeout = 0;

				// read bytes, handle commands
				int receiveResult = _scripting.ReadData(currtimeout);

				if (receiveResult > 0)
				{
					// data available
					_scripting.ProcessTerminal(0, _dataReceived);
					match = ExpectInternal(response, pattern, true);
					if (match.Success)
					{
						return match;
					}
					if (currtimeout == 0)
						break;
				}
				else if (receiveResult == 0)
				{
					// timeout -> end wait
					break;
				}
				else
				{
					// connection lost
					break;
				}
			}

			return Match.Empty;
		}

		private Match ExpectInternal(string response, Regex pattern, bool refreshOnly)
		{
			// refresh
			if (_dataReceived.Length > 0)
			{
				_receivedData += _dataReceived.ToString();
				_dataReceived.Length = 0;
			}
			else if (refreshOnly)
				return Match.Empty;

			if (response != null)
			{
				// Ordinal-aware culture comparison of String.IndexOf(string) is used here, so
				// results follow the current culture.
				int index = _receivedData.IndexOf(response);
				if (index >= 0)
				{
					// Text after the match goes back to the pending buffer for the next call. For
					// example, with received "abc$ xyz" and response "$ ", endIndex is 5, "xyz"
					// goes back and "abc$ " stays as the result.
					int endIndex = index + response.Length;
					if (endIndex < _receivedData.Length)
					{
						_dataReceived.Append(_receivedData.Substring(endIndex));
						_receivedData = _receivedData.Remove(endIndex, _receivedData.Length - endIndex);
					}
					return matchOne;
				}
				return Match.Empty;
			}
			else
			{
				// Only the first match is used. Text past its end is pushed back just as in the
				// string case, so a later call can still match it.
				Match result = pattern.Match(_receivedData);
				if (result.Success)
				{
					int endIndex = result.Index + result.Length;
					if (endIndex < _receivedData.Length)
					{
						_dataReceived.Append(_receivedData.Substring(endIndex));
						_receivedData = _receivedData.Remove(endIndex, _receivedData.Length - endIndex);
					}
				}

				return result;
			}
		}

		#endregion

		#region Data processing

		/// <summary>
		/// Determines the outcome of the last Process() method.
		/// </summary>
		/// <returns>State of the last Process() method.</returns>
		/// <exception cref="ObjectDisposedException"/>
		[Browsable(false)]
		[EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[Obsolete("Process is deprecated, please use Scripting.Process instead.")]
		public TerminalState Process()
		{
			return Process(0);
		}

		/// <summary>
		/// Reads data received from the server for the specified maximum timeout.
		/// </summary>
		/// <param name="maximumWaitTime">The maximum wait time.</param>
		/// <returns>Received data.</returns>
		[Browsable(false)]
		[EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[Obsolete("Process is deprecated, please use Scripting.Process instead.")]
		public TerminalState Process(int maximumWaitTime)
		{
			CheckState();

			// clear data
			_receivedData = string.Empty;

			// Text pushed back by an earlier Expect is handed out first, without reading the
			// channel at all.
			if (_dataReceived.Length > 0)
			{
				_receivedData += _dataReceived.ToString();
				_dataReceived.Length = 0;
				return TerminalState.DataReceived;
			}
			else if (!_connection.U)
			{
				return TerminalState.Disconnected;
			}

			int receiveResult = _scripting.ReadData(maximumWaitTime);
			if (receiveResult > 0)
			{
				// data available
				_scripting.ProcessTerminal(0, _dataReceived);
				if (_dataReceived.Length > 0)
				{
					_receivedData += _dataReceived.ToString();
					_dataReceived.Length = 0;
				}
				return TerminalState.DataReceived;
			}
			else if (receiveResult == 0)
			{
				// timeout
				return TerminalState.NoDataAvailable;
			}
			else
			{
				// connection lost
				return TerminalState.Disconnected;
			}
		}

		/// <summary>
		/// Reads data received from the server for the specified maximum timeout.
		/// </summary>
		/// <param name="maximumWaitTime">The maximum wait time.</param>
		/// <returns>Received data.</returns>
		/// <exception cref="ObjectDisposedException"/>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		[Obsolete("Process is deprecated, please use Scripting.Process instead.")]
		public TerminalState Process(TimeSpan maximumWaitTime)
		{
			// need to convert TimeSpan to Int32:

			double TotalMilliseconds = maximumWaitTime.TotalMilliseconds;
			int TotalMillisecondsInt;

			// The wait is capped at one hour and negative spans become 0, so the int cast cannot
			// overflow. For example, 90 minutes is treated as 3600000 ms.
			if (TotalMilliseconds >= 3600000.0)    // 1 hour = 3600 sec = 3600000 msec
			{
				TotalMillisecondsInt = 3600000;
			}
			else if (TotalMilliseconds <= 0)
			{
				TotalMillisecondsInt = 0;
			}
			else
			{
				TotalMillisecondsInt = (int)TotalMilliseconds;
			}

			return Process(TotalMillisecondsInt);
		}

		#endregion

		#region Send data to server

		/// <summary>
		/// Sends the specified <see cref="T:ConsoleKeyInfo"/> struct to the server.
		/// </summary>
		/// <param name="key">The <see cref="T:ConsoleKeyInfo"/> structure that describes the console key to send.</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="TerminalException"/>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="key"/> represents an invalid character.</exception>
		[Obsolete("SendToServer is deprecated, please use Scripting.Send instead.")]
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public void SendToServer(ConsoleKeyInfo key)
		{
			CheckState();
			_scripting.Send(key);
		}

		/// <summary>
		/// Sends the specified <see cref="FunctionKey"/> to the server.
		/// </summary>
		/// <param name="key">The function key.</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="TerminalException"/>
		/// <exception cref="ArgumentNullException"><paramref name="key"/> is <b>null</b>.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="key"/> represents an invalid character.</exception>
		[Obsolete("SendToServer is deprecated, please use Scripting.Send instead.")]
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public void SendToServer(FunctionKey key)
		{
			CheckState();
			_scripting.Send(key, default(ConsoleModifiers));
		}

		/// <summary>
		/// Sends the specified <see cref="FunctionKey"/> that has been modified by specified <see cref="ConsoleModifiers"/> to the server.
		/// </summary>
		/// <param name="key">The function key.</param>
		/// <param name="modifiers">One or more (bitwise combined) modifiers that modify <paramref name="key"/>.</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="TerminalException"/>
		/// <exception cref="ArgumentNullException"><paramref name="key"/> is <b>null</b>.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="key"/> represents an invalid character.</exception>
		[Obsolete("SendToServer is deprecated, please use Scripting.Send instead.")]
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public void SendToServer(FunctionKey key, ConsoleModifiers modifiers)
		{
			CheckState();
			_scripting.Send(key, modifiers);
		}

		/// <summary>
		/// Sends the specified <see cref="T:String"/> to the server.
		/// </summary>
		/// <param name="text">The text to be send to the server.</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="TerminalException"/>
		/// <exception cref="ArgumentNullException"><paramref name="text"/> is <b>null</b>.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="text"/> contains an invalid character.</exception>
		[Obsolete("SendToServer is deprecated, please use Scripting.Send instead.")]
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public void SendToServer(string text)
		{
			CheckState();
			_scripting.Send(text);
		}

		/// <summary>
		/// Sends the specified data to the server.
		/// </summary>
		/// <param name="data">The buffer that contains data to send.</param>
		/// <param name="offset">The zero-based position in the buffer at which to begin sending data.</param>
		/// <param name="count">The number of bytes to be sent.</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="data"/> is <b>null</b>.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> is less than zero.<br/> -or- <br/><paramref name="count"/> is less than zero.<br/> -or- <br/><paramref name="offset"/> + <paramref name="count"/> is more than the length of <paramref name="data"/>.</exception>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		[Obsolete("SendToServer is deprecated, please use Scripting.SendData instead.")]
		public void SendToServer(byte[] data, int offset, int count)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			if (offset < 0)
				throw new ArgumentOutOfRangeException("offset");

			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// Since offset and count are both non-negative here, only the upper bound is left to
			// check.
			if (offset + count > data.Length)
				throw new ArgumentException("The sum of offset and count is larger than the buffer length.");

			CheckState();

			_scripting.SendData(data, offset, count);
		}

		/// <summary>
		/// Sends the break (at the current cursor location).
		/// </summary>
		/// <param name="breakLength">Break length in milliseconds. Use zero for default length.</param>
		/// <remarks>
		/// Unexpected behavior may occur if break condition is shorter than the standard minimum length or when it's eliminated by the application.
		/// </remarks>
		/// <exception cref="ObjectDisposedException">The instance is already disposed.</exception>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		[Obsolete("SendBreak is deprecated, please use Scripting.SendBreak instead.")]
		public void SendBreak(int breakLength)
		{
			CheckState();
			_scripting.SendBreak(breakLength);
		}

		#endregion

		#region Saving of the terminal state

		/// <summary>
		/// Saves the terminal as an image or an RTF document to a stream.
		/// </summary>
		/// <param name="output">The output.</param>
		/// <param name="format">Output format (<see cref="TerminalCaptureFormat.Rtf"/> or any other supported by <see cref="T:System.Drawing.Image"/>).</param>
		/// <param name="options">Binary capture options (only applies to <see cref="TerminalCaptureFormat.Rtf"/>).</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="output"/> is <b>null</b>.</exception>
		[SecuritySafeCritical]
		public void Save(Stream output, TerminalCaptureFormat format, TerminalCaptureOptions options)
		{
			if (output == null)
				throw new ArgumentNullException("output");

			CheckState();

			_session.RM(output, format, options, _terminalFont, TerminalCaptureBuffer.A);
		}

		/// <summary>
		/// Saves the terminal as an image or an RTF document to a stream.
		/// </summary>
		/// <param name="path">The output file path.</param>
		/// <param name="format">Output format (<see cref="TerminalCaptureFormat.Rtf"/> or any other supported by <see cref="T:System.Drawing.Image"/>).</param>
		/// <param name="options">Binary capture options (only applies to <see cref="TerminalCaptureFormat.Rtf"/>).</param>
		/// <remarks>If the output file path exists, the file is overwriten.</remarks>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="path"/> is <b>null</b>.</exception>
		[SecuritySafeCritical]
		public void Save(string path, TerminalCaptureFormat format, TerminalCaptureOptions options)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			CheckState();

			// FileHelper.CreateNew opens the file that Save(Stream...) writes to, and the using
			// block closes it even when writing throws.
			using (Stream output = FileHelper.CreateNew(path))
			{
				Save(output, format, options);
			}
		}

		/// <summary>
		/// Saves the terminal as an image or an RTF document to a stream.
		/// </summary>
		/// <param name="output">The output.</param>
		/// <param name="format">Output format (<see cref="TerminalCaptureFormat.Rtf"/> or any other supported by <see cref="T:System.Drawing.Image"/>).</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="output"/> is <b>null</b>.</exception>
		[SecuritySafeCritical]
		public void Save(Stream output, TerminalCaptureFormat format)
		{
			Save(output, format, TerminalCaptureOptions.None);
		}

		/// <summary>
		/// Saves the terminal as an image or an RTF document to a stream.
		/// </summary>
		/// <param name="path">The output file path.</param>
		/// <param name="format">Output format (<see cref="TerminalCaptureFormat.Rtf"/> or any other supported by <see cref="T:System.Drawing.Image"/>).</param>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="ArgumentNullException"><paramref name="path"/> is <b>null</b>.</exception>
		[SecuritySafeCritical]
		public void Save(string path, TerminalCaptureFormat format)
		{
			Save(path, format, TerminalCaptureOptions.None);
		}

		#endregion

		#region Asynchronous Methods

		private enum Method
		{
			Bind = 0,
		}

		private delegate TResult ResultConverter<out TResult, TSource>(TSource source);

		/// <summary>
		/// Creates the async result and schedules it right away. bypassChecks is true only when
		/// called through the Task path.
		/// </summary>
		static IAsyncResult BeginInvoker(bool bypassChecks, VirtualTerminal that, Method method, AsyncCallback callback, object state, params object[] arguments)
		{
			InvokerAsyncResult invokerAsyncResult = new InvokerAsyncResult(bypassChecks, AsyncInvoker, that, method, null, callback, state, arguments);
			invokerAsyncResult.Schedule();
			return invokerAsyncResult;
		}

		static object EndInvoker(IAsyncResult asyncResult, VirtualTerminal that, string methodName, out Exception exception, params Enum[] methods)
		{
			InvokerAsyncResult result = InvokerAsyncResult.Extract(asyncResult, that, methodName, methods);
			exception = result.Exception;
			return result.Result;
		}

		/// <summary>
		/// Turns a failure stored during the asynchronous run back into an exception thrown by the
		/// End call.
		/// </summary>
		static object EndInvoker(IAsyncResult asyncResult, VirtualTerminal that, string methodName, params Enum[] methods)
		{
			Exception exception;
			object result = EndInvoker(asyncResult, that, methodName, out exception, methods);

			if (exception != null)
				throw exception;
			return result;
		}

		/// <summary>
		/// Always false here, so the line that reads Task.Exception in the callback never runs.
		/// </summary>
		static bool IsAsync(object that, Method method)
		{
			return false;
		}

		static object AsyncInvoker(object that, Enum method, object[] arguments)
		{
			VirtualTerminal session = (VirtualTerminal)that;

			switch ((Method)method)
			{
				// The Begin and Task paths both end in DoBind, so they get the same check under
				// the lock as the synchronous Bind.
				case Method.Bind: session.DoBind(((IShellChannelFactory)arguments[0])); return null;
				default:
					throw new InvalidOperationException("Invalid asynchronous method.");
			}
		}

		private static System.Threading.Tasks.Task<R> Async<T0, R>(VirtualTerminal that, Method method, ResultConverter<R, T0> converter, object state, params object[] arguments)
		{
			TaskCompletionSource<R> tcs = new TaskCompletionSource<R>(state);
			bool isAsync = IsAsync(that, method);

			// The callback completes the task in one of three ways: cancellation becomes Canceled,
			// any other failure becomes Faulted, and a normal end becomes the result. The TrySet
			// calls keep a second completion from throwing.
			AsyncCallback callback = delegate(IAsyncResult ar)
			{
				try
				{
					Exception ex;
					object result = EndInvoker(ar, that, null, out ex, method);

					if (ex != null)
					{
						if (ex is OperationCanceledException)
							tcs.TrySetCanceled();
						else
							tcs.TrySetException(ex);
					}
					else
					{
						R conv;
						if (converter != null)
							conv = converter((T0)result);
						else
							conv = (R)result;
						tcs.TrySetResult(conv);
					}
				}
				catch (OperationCanceledException)
				{
					tcs.TrySetCanceled();
				}
				catch (Exception ex)
				{
					tcs.TrySetException(ex);
				}

				if (isAsync)
				{
					// Reading Exception marks a faulted task's error as observed, so an
					// unhandled-task-exception escalation is not triggered later.
					AggregateException dummy = tcs.Task.Exception;
				}
			};

			// The IAsyncResult is not kept; the task is finished only through the callback.
			IAsyncResult ar_ = BeginInvoker(true, that, method, callback, state, arguments);
			return tcs.Task;
		}

		private static System.Threading.Tasks.Task<T> Async<T>(VirtualTerminal that, Method method, object state, params object[] arguments)
		{
			return Async<T, T>(that, method, null, state, arguments);
		}

		/// <summary>
		/// Initiates an asynchronous operation to Bind the terminal to the server.
		/// </summary>
		/// <param name="factory">The factory.</param>
		/// <param name="callback">User provided callback method.</param>
		/// <param name="state">User provided object.</param>
		/// <returns>An IAsyncResult that references the asynchronous read.</returns>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="TerminalException"/>
		/// <exception cref="ArgumentNullException"><paramref name="factory"/> is <b>null</b>.</exception>
		/// <remarks>Use EndBind method to get the result of the asynchronous operation.</remarks>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public IAsyncResult BeginBind(IShellChannelFactory factory, AsyncCallback callback, object state)
		{
			// These checks repeat those in Bind so that wrong calls throw synchronously, before
			// any work is scheduled.
			if (factory == null)
				throw new ArgumentNullException("factory");

			CheckState();

			if (_connection.U)
				throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The terminal is already bound to a channel.");

			return BeginInvoker(false, this, Method.Bind, callback, state, factory);
		}

		/// <summary>
		/// Initiates an asynchronous operation to Bind the terminal to the server.
		/// </summary>
		/// <param name="factory">The factory.</param>
		/// <param name="state">User provided object.</param>
		/// <returns>A task that represents the asynchronous operation.</returns>
		/// <exception cref="ObjectDisposedException"/>
		/// <exception cref="TerminalException"/>
		/// <exception cref="ArgumentNullException"><paramref name="factory"/> is <b>null</b>.</exception>
		public System.Threading.Tasks.Task BindAsync(IShellChannelFactory factory, object state = null)
		{
			if (factory == null)
				throw new ArgumentNullException("factory");

			CheckState();

			if (_connection.U)
				throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The terminal is already bound to a channel.");

			return Async<object>(this, Method.Bind, state, factory);
		}

		/// <summary>
		/// Finalizes an asynchronous operation to Bind the terminal to the server.
		/// </summary>
		/// <param name="asyncResult">The <see cref="T:System.IAsyncResult"/> returned by a call to BeginBind().</param>
		/// <exception cref="InvalidOperationException"><paramref name="asyncResult"/> is not an <see cref="T:IAsyncResult"/> instance returned by BeginBind.<br/> -or- <br/>The EndBind method was already called for the specified <paramref name="asyncResult"/> object.</exception>
		/// <remarks>This method waits for the asynchronous operation to complete (if it has not completed yet).</remarks>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void EndBind(IAsyncResult asyncResult)
		{
			EndInvoker(asyncResult, this, "Bind", Method.Bind);
		}

		#endregion
	}
}
