using System;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace Rebex.TerminalEmulation
{
	public class Scripting : IDataReceivedRaiser
	{
		private const int PhysicalLineStartSearchMaxDistance = 20;
		private bool holdingData;
		private StringBuilder receivedData;
		private string receivedDataString;
		private string prompt;
		private Regex promptRegex;

		private bool autoMatchPrompt;
		private bool trimReadUntilResponse;
		private bool holdReceivedData;

		private ScriptMatch lastResult;
		private int timeout;

		private readonly byte[] _responseEscSequenceTemplate = new byte[6];
		private int _lastX = -1;
		private int _lastY = -1;
		private readonly ITerminalSession terminal;
		private readonly TerminalReceiver terminalReceiving;
		private readonly IKeyboardEncoder inputEncoder;
		private readonly object lockRemove;
		private readonly TerminalEmulationAdapter _channelHandler;
		private readonly Locker _locker;
		private System.Threading.Thread processingThread;
		private volatile bool shouldStopBackgroundProcessing;

		private TerminalOptions terminalOptions;

		private DataReceivedEventHandler dataReceivedEventsChain;
		private TerminalMouseButtons _enabledMouseExtensions;

		private int? finalExitCode;

		internal Scripting(TerminalEmulationAdapter consoleHandler, ITerminalSession terminal, IScreenModel terminalSending)
			: this(consoleHandler, consoleHandler, terminal, terminalSending)
		{
		}

		private Scripting(TerminalEmulationAdapter channelHandler, IChannelReader logWriterHandler, ITerminalSession terminal, IScreenModel terminalSending)
		{
			this.terminalReceiving = new TerminalReceiver(channelHandler, logWriterHandler, terminalSending, this);
			this.inputEncoder = new KeyboardSimulator();
			this.lockRemove = new object();
			this._channelHandler = channelHandler;
			this.terminal = terminal;

			TrimReadUntilResponse = true;
			HoldReceivedData = true;
			Timeout = 60000;

			holdingData = false;
			receivedData = new StringBuilder();

			this._locker = new Locker();
		}

		internal TerminalReceiver Receiving { get { return terminalReceiving; } }

		public ITerminal Terminal { get { return terminal; } }
		public string ReceivedData { get { return HoldReceivedData ? ReceivedDataInternal : null; } }
		internal string ReceivedDataInternal
		{
			get
			{
				if (receivedDataString == null)
					receivedDataString = receivedData.ToString();

				return receivedDataString;
			}
		}
		/// <summary>
		/// The value is a plain literal unless it is prefixed. "mask:" is a wildcard mask, "regex:"
		/// is a raw regular expression, and "string:" or no prefix means the text is escaped and
		/// matched literally. For example, "string:a.b" matches only the text "a.b". Null disables
		/// prompt matching.
		/// </summary>
		public string Prompt
		{
			get { return prompt; }
			set
			{
				prompt = value;

				if (value == null)
				{
					promptRegex = null;
				}
				else if (value.StartsWith("mask:"))
				{
					value = value.Substring(5);
					promptRegex = WildcardMask.MaskToRegex(value, true, false, false);
				}
				else
				{
					if (value.StartsWith("regex:"))
					{
						value = value.Substring(6);
					}
					else if (value.StartsWith("string:"))
					{
						value = value.Substring(7);
						value = Regex.Escape(value);
					}
					else
						value = Regex.Escape(value);

					promptRegex = new Regex(value);
				}
			}
		}
		public bool AutoMatchPrompt { get { return autoMatchPrompt; } set { autoMatchPrompt = value; } }
		public bool TrimReadUntilResponse { get { return trimReadUntilResponse; } set { trimReadUntilResponse = value; } }
		public bool HoldReceivedData { get { return holdReceivedData; } set { holdReceivedData = value; } }

		public ScriptMatch LastResult { get { return lastResult; } private set { lastResult = value; } }
		public int Timeout { get { return timeout; } set { timeout = value; } }
		public int? FinalExitCode { get { return finalExitCode; } private set { finalExitCode = value; } }

		internal event DataReceivedEventHandler DataReceived
		{
			// Subscribers are combined lock-free. The loop retries whenever another thread
			// replaced the chain between the read and the CompareExchange.
			add
			{
				DataReceivedEventHandler sub;
				DataReceivedEventHandler orig;
				do
				{
					orig = dataReceivedEventsChain;
					sub = (DataReceivedEventHandler)Delegate.Combine(orig, value);
				} while (System.Threading.Interlocked.CompareExchange(ref dataReceivedEventsChain, sub, orig) != orig);
			}

			remove
			{
				DataReceivedEventHandler sub;
				DataReceivedEventHandler orig;
				do
				{
					orig = dataReceivedEventsChain;
					sub = (DataReceivedEventHandler)Delegate.Remove(orig, value);
				} while (System.Threading.Interlocked.CompareExchange(ref dataReceivedEventsChain, sub, orig) != orig);
			}
		}
		internal void SetTerminalOptions(TerminalOptions terminalOptions)
		{
			this.terminalOptions = terminalOptions;
			this.inputEncoder.Options = terminalOptions;
			this.terminalReceiving.V(terminalOptions);
		}
		internal void SetEmulationShouldLog(System.IO.TextWriter sw)
		{
			terminalReceiving.EB(sw);
		}
		private void ClearReceivedData()
		{
			receivedDataString = null;
			receivedData.Length = 0;

			terminalReceiving.U.Update();
			LastResult = null;
		}

		public void Close()
		{
			// If the session is not open, close silently
			if (!terminalReceiving.AB)
				return;

			// The open state is checked again under the lock, because another thread may have
			// closed the session after the first check.
			using (_locker.Enter())
			{
				if (!terminalReceiving.AB)
					return;

				ClearReceivedData();
				terminalReceiving.Z();
				terminal.NotifyDisconnected();
			}
		}

		private ScriptEvent AddPromptEventToScriptEvent(ScriptEvent events)
		{
			// add additional event for prompt handling
			if (autoMatchPrompt)
				return ScriptEvent.Or(events, ScriptEvent.Prompt);

			return events;
		}

		public ScriptMatch CheckFor(ScriptEvent scriptEvent)
		{
			if (scriptEvent == null)
				throw new ArgumentNullException("scriptEvent", "Value cannot be null.");

			LogScriptMethod("CheckFor", scriptEvent);

			scriptEvent = AddPromptEventToScriptEvent(scriptEvent);

			ScriptWalker progress = new ScriptWalker(scriptEvent, promptRegex, terminalReceiving.U);
			bool processing = progress.Step();

			return progress.Match;
		}
		public ScriptMatch CheckFor(params ScriptEvent[] events)
		{
			return CheckFor(ScriptEvent.Or(events));
		}

		/// <summary>
		/// Returns a held lock token that the caller must dispose. Briefly takes the outer monitor
		/// on _locker so the open-channel check and the processingThread check are made
		/// consistently with StartBackgroundDataProcessing and StopBackgroundProcessing. The inner
		/// obj is then entered with TryEnter, so a competing thread fails fast instead of blocking.
		/// </summary>
		private IDisposable AssureOnlyOneThreadUsesMethods(bool connectionOpenShouldBeTested = true)
		{
			bool lockTaken = false;
			Locker hashLocker = _locker;

			// if it fails, it means that there is another thread that expects the same script object while it can not be shared
			try
			{
				Monitor.Enter(hashLocker, ref lockTaken);

				if (connectionOpenShouldBeTested && !terminalReceiving.AB)
					throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The underlying channel is not connected.");

				// it is not possible to use it broadly while there is another thread that is processing data for this object independently.
				if (processingThread != null)
					throw new TerminalException(TerminalExceptionStatus.OperationFailure, "Cannot receive and process data while in 'automatic' processing mode. Use TerminalControl.SetDataProcessingMode method to disable automatic processing first.");

				return _locker.Enter();
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(hashLocker);
			}
		}

		/// <summary>
		/// Waits until one of the specified event occurs. The timeout of the operation is specified by the <see cref="Timeout"/> property.
		/// </summary>
		/// <param name="scriptEvent">Specifies the event for which the operation should wait.</param>
		/// <returns>Information about the match.</returns>
		/// <exception cref="System.ArgumentNullException"><paramref name="scriptEvent"/> is <c>null</c>.</exception>
		/// <exception cref="TerminalException"><see cref="Timeout"/> elapsed, or the underlying channel was closed or connection lost.</exception>
		[BackgroundOperation]
		public ScriptMatch WaitFor(ScriptEvent scriptEvent)
		{
			if (scriptEvent == null)
				throw new ArgumentNullException("scriptEvent", "Value cannot be null.");

			return WaitForInternal(scriptEvent);
		}

		private ScriptMatch WaitForInternal(ScriptEvent events)
		{
			int startTime = Environment.TickCount;

			LogScriptMethod("WaitFor", events);

			using (AssureOnlyOneThreadUsesMethods(false))
			{
				events = AddPromptEventToScriptEvent(events);

				// initialization of everything that is required for making the process going
				ScriptWalker progress = new ScriptWalker(events, promptRegex, terminalReceiving.U);
				progress.ProcessStartedAt = startTime;
				ClearReceivedData();

				int lastPacketDelayMs = 0;
				while (true)
				{
					int packetReadingStartedTicks = Environment.TickCount;

					// Three limits are combined: the event-driven remaining wait, the maximum wait
					// computed from the time elapsed since the start, and the overall Timeout
					// minus the time already spent since the last packet. The smallest one decides
					// how long to block. For example, with limits of 500, 2000 and 60000 the wait
					// is 500 ms, and if it expires it counts as the remaining-timeout threshold.
					int remainingTimeoutMs = progress.GetClosestDelay(lastPacketDelayMs);
					int closingConnectionMaxTime = progress.GetSpareTimeout(Environment.TickCount - startTime);
					// Math.Max keeps the wait non-negative once the accumulated delay exceeds
					// Timeout. For example, with Timeout 60000 and 61000 ms of delay the wait is
					// 0.
					int realRemainingTimeoutMs = Math.Max(0, Timeout - lastPacketDelayMs);
					int tcpResponsePreferredWaitingTimeMs = Math.Min(Math.Min(remainingTimeoutMs, closingConnectionMaxTime), realRemainingTimeoutMs);

					int result = WaitForPacketAndHandleIt(tcpResponsePreferredWaitingTimeMs);

					lastPacketDelayMs += Environment.TickCount - packetReadingStartedTicks;

					// A result of 0 means no packet arrived within the wait, and a negative result
					// means the channel closed. The threshold checks below only apply when the
					// wait expired without a close, because that expiry can be an expected delay
					// such as ScriptEvent.Delay rather than a failure.
					if (result <= 0)
					{
						int responseTimedOut = result < 0 ? 1 : 0;
						int responseThresholdRemainingTimeoutReached = tcpResponsePreferredWaitingTimeMs == remainingTimeoutMs && responseTimedOut == 0 ? 1 : 0;
						int responseThresholdClosingConnectionMaxTimeReached = tcpResponsePreferredWaitingTimeMs == closingConnectionMaxTime && responseTimedOut == 0 ? 1 : 0;
						ScriptEventId waitingResult = responseTimedOut == 1 ? ScriptEventId.CloseStream : ScriptEventId.Timeout;

						// The delay accumulated since the last packet is passed to progress so
						// time-based events can match. If Advance reports no match, the loop waits
						// again and keeps lastPacketDelayMs growing.
						if (responseThresholdRemainingTimeoutReached == 1)
						{
							progress.ElapsedDelay = lastPacketDelayMs;
							if (!progress.Step())
								continue;

							return progress.Match;
						}
						if (responseThresholdClosingConnectionMaxTimeReached == 1)
						{
							if (!progress.Step())
								continue;

							return progress.Match;
						}
						// Finish gets a last chance to match Closed or Timeout events before an
						// exception is thrown. This lets scripts wait for these events explicitly
						// instead of catching exceptions.
						if (progress.Step(waitingResult))
						{
							return progress.Match;
						}

						if (responseTimedOut == 1)
							throw new TerminalException(TerminalExceptionStatus.ReceivingError, "Connection closed.");

						throw new TerminalException(TerminalExceptionStatus.Timeout, "Response reading timed out.");
					}

					if (terminalReceiving.DB(progress, delegate(StringBuilder pd)
					{
						AddPacketDataToReceivedDataString(pd);
					}))
					{
						return progress.Match;
					}

					// zero out the next packets delay
					lastPacketDelayMs = 0;
				}
			}
		}

		/// <summary>
		/// Waits until one of the specified event occurs. The timeout of the operation is specified by the <see cref="Timeout"/> property.
		/// </summary>
		/// <param name="events">Specifies the events for which the operation should wait.</param>
		/// <returns>Information about the match.</returns>
		/// <exception cref="TerminalException"><see cref="Timeout"/> elapsed, or the underlying channel was closed or connection lost.</exception>
		[BackgroundOperation]
		public ScriptMatch WaitFor(params ScriptEvent[] events)
		{
			return WaitFor(ScriptEvent.Or(events));
		}

		internal int ReadData(int timeout)
		{
			// use locker object
			IDisposable locker = AssureOnlyOneThreadUsesMethods(false);

			try
			{
				// wait for TCP packet
				return WaitForPacketAndHandleIt(timeout);
			}
			finally
			{
				if (locker != null)
				{
					// unlock locker
					locker.Dispose();
				}
			}
		}
		private int WaitForPacketAndHandleIt(int timeout)
		{
			// A negative result means the channel was closed. The exit code is captured before the
			// terminal is closed so FinalExitCode is available afterwards.
			int readResult = terminalReceiving.BB(timeout);
			if (readResult < 0)
			{
				FinalExitCode = terminalReceiving.W;
				terminal.NotifyDisconnected();
			}

			return readResult;
		}

		internal void StartBackgroundDataProcessing()
		{
			System.Threading.ManualResetEvent mainThreadChannelOpenedEvent = null;

			Exception receivingException = null;
			Scripting scripting = this;

			// Runs on the background thread. It must take the script lock and publish itself as
			// processingThread before signaling the event; otherwise the caller could return while
			// the thread is not yet registered.
			ThreadStart workerStart = delegate()
			{
				bool lockerTaken = false;
				IDisposable threadLocker;

				// lock processing thread
				Locker locker = scripting._locker;
				try
				{
					Monitor.Enter(locker, ref lockerTaken);

					try
					{
						try
						{
							threadLocker = scripting.AssureOnlyOneThreadUsesMethods(false);
							scripting.processingThread = System.Threading.Thread.CurrentThread;
						}
						catch (Exception e)
						{
							receivingException = e;
							return;
						}
					}
					finally
					{
						// notify main thread that channel is ready for receiving
						bool setResult = mainThreadChannelOpenedEvent.Set();
					}
				}
				finally
				{
					if (lockerTaken)
						Monitor.Exit(locker);
				}

				// then wait for the method StopBackgroundProcessing to set shouldStopBackgroundProcessing flag, or an exception is thrown
				try
				{
					TerminalState terminalState;

					while (true)
					{
						if (scripting.shouldStopBackgroundProcessing)
							break;

						// The 100 ms slices make the loop check shouldStopBackgroundProcessing at
						// least that often, which bounds how long StopBackgroundProcessing waits.
						terminalState = scripting.ProcessTerminalLocked(100, null);

						if (terminalState == TerminalState.Disconnected)
							break;
					}
				}
				catch (ObjectDisposedException)
				{
				}
				catch (Exception ex)
				{
					scripting.terminal.ReportError(ex);
				}
				finally
				{
					bool lockTaken = false;
					Locker hashLocker = scripting._locker;

					try
					{
						Monitor.Enter(hashLocker, ref lockTaken);
						// processingThread is cleared and the stop flag reset under the monitor,
						// so a later start sees a consistent idle state. The script lock is
						// released last.
						scripting.processingThread = null;
						scripting.shouldStopBackgroundProcessing = false;
						threadLocker.Dispose();
					}
					finally
					{
						if (lockTaken)
							Monitor.Exit(hashLocker);
					}
				}
			};

			bool mainLockTaken = false;
			Locker mainLocker = _locker;

			try
			{
				Monitor.Enter(mainLocker, ref mainLockTaken);

				// A thread is already running, or a stop is in progress, so the call does nothing.
				if (processingThread != null)
					return;

				if (shouldStopBackgroundProcessing)
					return;

				// Checks the channel is open and that no other thread holds the script lock. The
				// lock token is released before the worker starts contending for it.
				using (AssureOnlyOneThreadUsesMethods())
				{
					// create the waiting handle and the thread
					mainThreadChannelOpenedEvent = new System.Threading.ManualResetEvent(false);

					// create the thread
					System.Threading.Thread receivingDataThread = new System.Threading.Thread(workerStart);
					receivingDataThread.IsBackground = true;
					receivingDataThread.Name = "Background data receiving thread";
					receivingDataThread.Start();
				}
			}
			finally
			{
				if (mainLockTaken)
					Monitor.Exit(mainLocker);
			}

			// wait for the thread to initialize
			if (!mainThreadChannelOpenedEvent.WaitOne(10000, false))
				throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Unable to start background data processing.");

			// close the event
			mainThreadChannelOpenedEvent.Close();

			// in case the thread has thrown an exception, rethrow it now
			if (receivingException != null)
				throw receivingException;
		}
		internal void StopBackgroundProcessing(Action techAction)
		{
			Thread receiveThread;
			bool lockTaken = false;
			Locker hashLocker = _locker;

			try
			{
				Monitor.Enter(hashLocker, ref lockTaken);

				receiveThread = processingThread;
				if (receiveThread == null)
					return;

				// The flag is set under the monitor, but the join happens outside it, because the
				// worker must take the same monitor in its finally block to finish.
				shouldStopBackgroundProcessing = true;
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(hashLocker);
			}

			int processingStartedTicks = Environment.TickCount;
			// techAction runs about every 10 ms while waiting, so the caller can keep pumping its
			// own work, for example UI messages the worker may depend on. Waiting stops with an
			// exception after 10 seconds.
			while (!receiveThread.Join(10))
			{
				if (techAction != null)
					techAction();

				int processingTimeMs = Environment.TickCount - processingStartedTicks;
				if (processingTimeMs > 10000)
					throw new TerminalException(TerminalExceptionStatus.ProcessingError, "Unable to stop background data processing.");
			}
		}

		/// <summary>
		/// Waits until incoming data is stored into the internal buffer. Data is processed for the maximal period of time specified by <paramref name="timeout"/>
		/// and the method immediately returns when <see cref="TerminalState.DataReceived"/> is retrieved.
		/// </summary>
		/// <param name="timeout">Maximal duration of the operation.</param>
		/// <returns>The state of the terminal.</returns>
		[BackgroundOperation]
		public TerminalState Process(int timeout) { return ProcessTerminal(timeout, null); }
		/// <summary>
		/// Waits until incoming data is stored into the internal buffer for the maximum time specified by the <see cref="Timeout"/> property.
		/// The method immediately returns when <see cref="TerminalState.DataReceived"/> is returned.
		/// </summary>
		/// <returns>The state of the terminal.</returns>
		[BackgroundOperation]
		public TerminalState Process() { return ProcessTerminal(Timeout, null); }

		internal TerminalState ProcessTerminal(int timeout, StringBuilder receivedData)
		{
			IDisposable locker = AssureOnlyOneThreadUsesMethods(false);

			try
			{
				return ProcessTerminalLocked(timeout, receivedData);
			}
			finally
			{
				if (locker != null)
				{
					locker.Dispose();
				}
			}
		}
		private TerminalState ProcessTerminalLocked(int timeout, StringBuilder receivedData)
		{
			Scripting scripting = this;

			// Each call starts with an empty buffer, so ReceivedData holds only the data received
			// by this call.
			ClearReceivedData();
			bool receivedSomething = false;

			int started = Environment.TickCount;

			int remainingTimeout = timeout;
			if (terminal.IsDisposed)
				return TerminalState.Disconnected;

			int waitingResult = WaitForPacketAndHandleIt(remainingTimeout);
			{
				if (waitingResult < 0)
				{
					// disconnected
					if (receivedSomething)
						return TerminalState.DataReceived;

					return TerminalState.Disconnected;
				}
				if (waitingResult == 0)
				{
					// nothing received
					if (!receivedSomething)
						return TerminalState.NoDataAvailable;

					return TerminalState.DataReceived;
				}

				// packet available
				receivedSomething = true;
			}

			bool eventFired = terminalReceiving.DB(null, delegate(StringBuilder pd)
			{
				// Data is converted to a string only when someone needs it. It goes into the held
				// buffer when holding is on, and into the caller's builder when one was supplied.
				if (scripting.holdReceivedData || scripting.holdingData || receivedData != null)
				{
					string pdData = pd.ToString();
					if (scripting.holdReceivedData || scripting.holdingData)
						scripting.receivedData.Append(pdData);

					if (receivedData != null)
						receivedData.Append(pdData);
				}
			});
			return TerminalState.DataReceived;
		}

		internal bool IsChannelOpened
		{
			get
			{
				if (_channelHandler.U)
					return _channelHandler.IsConnected;
				return false;
			}
		}

		private void ThrowInvalidWhenNotConnectedException()
		{
			if (!_channelHandler.U)
				throw new TerminalException(TerminalExceptionStatus.OperationFailure, "Cannot send data because the terminal is not bound to a channel.");

			if (!_channelHandler.IsConnected)
				throw new TerminalException(TerminalExceptionStatus.OperationFailure, "Cannot send data because the underlying channel is not connected.");
		}

		/// <exception cref="System.ArgumentNullException"><paramref name="data"/> is <c>null</c>.</exception>
		/// <exception cref="System.ArgumentOutOfRangeException"><paramref name="offset"/> is negative.<br/>- or -<br/><paramref name="count"/> is negative.</exception>
		/// <exception cref="System.ArgumentException">The sum of <paramref name="offset"/> and <paramref name="count"/> is larger than the buffer length.</exception>
		[BackgroundOperation]
		public void SendData(byte[] data, int offset, int count)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (offset < 0)
				throw new ArgumentOutOfRangeException("offset");
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");
			if (offset + count > data.Length)
				throw new ArgumentException("The sum of offset and count is larger than the buffer length.");

			ThrowInvalidWhenNotConnectedException();

			SendBytes(data, offset, count);
		}
		private void SendBytes(byte[] data, int offset, int length)
		{
			_channelHandler.Send(data, offset, length);
		}
		/// <summary>
		/// Local echo writes the text to the screen before sending, so the screen shows it even if
		/// the remote host does not echo. The connection is checked again after the write in case
		/// it dropped meanwhile.
		/// </summary>
		private void SendEncodedText(string text)
		{
			ThrowInvalidWhenNotConnectedException();

			if (terminalOptions.LocalEcho)
				this.terminal.Screen.Write(text);

			ThrowInvalidWhenNotConnectedException();
			_channelHandler.Send(text);
		}

		/// <exception cref="System.ArgumentNullException"><paramref name="text"/> is <c>null</c>.</exception>
		[BackgroundOperation]
		public void Send(string text)
		{
			if (text == null)
				throw new ArgumentNullException("text");

			SendText(text);
		}
		private void SendText(string text)
		{
			bool lockTaken = false;
			object lockObject = lockRemove;
			string buffer;
			try
			{
				Monitor.Enter(lockObject, ref lockTaken);
				buffer = inputEncoder.Encode(text);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
			SendEncodedText(buffer);
		}
		[BackgroundOperation]
		public void Send(System.ConsoleKeyInfo key)
		{
			SendKeyInfo(key);
		}
		private void SendKeyInfo(ConsoleKeyInfo key)
		{
			bool lockTaken = false;
			object lockObject = lockRemove;
			string buffer;
			try
			{
				Monitor.Enter(lockObject, ref lockTaken);
				buffer = inputEncoder.Encode(key);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
			SendEncodedText(buffer);
		}

		[BackgroundOperation]
		public void Send(FunctionKey key) { Send(key, default(ConsoleModifiers)); }
		[BackgroundOperation]
		public void Send(FunctionKey key, ConsoleModifiers modifiers)
		{
			SendKeyInfo(new ConsoleKeyInfo('\uFFFF', (ConsoleKey)key, (modifiers & ConsoleModifiers.Shift) == ConsoleModifiers.Shift, (modifiers & ConsoleModifiers.Alt) == ConsoleModifiers.Alt, (modifiers & ConsoleModifiers.Control) == ConsoleModifiers.Control));
		}
		[BackgroundOperation]
		public void Send(System.ConsoleKey key, System.ConsoleModifiers modifiers)
		{
			SendKeyInfo(new ConsoleKeyInfo('\uFFFF', key, (modifiers & ConsoleModifiers.Shift) == ConsoleModifiers.Shift, (modifiers & ConsoleModifiers.Alt) == ConsoleModifiers.Alt, (modifiers & ConsoleModifiers.Control) == ConsoleModifiers.Control));
		}

		public void SendBreak(int breakLength)
		{
			ThrowInvalidWhenNotConnectedException();

			_channelHandler.Z(breakLength);
		}

		/// <summary>
		/// Only ESC, LF and CR are allowed among control characters. C0 controls and the range 0x7F
		/// to 0x9F are rejected, so raw control bytes must go through SendData.
		/// </summary>
		public void SendCommand(string command)
		{
			char[] chars = command.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				if (chars[i] != '\x1b' && chars[i] != '\n' && chars[i] != '\r')
				{
					if (chars[i] < ' ' || ('\x007F' <= chars[i] && chars[i] <= '\x009F'))
					{
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "The command contains some invalid characters. Please try to use SendData method instead.");
					}
				}
			}
			SendCommandInternal(command);
		}
		private void SendCommandInternal(string commandWithoutEOL)
		{
			using (AssureOnlyOneThreadUsesMethods(true))
			{
				// The terminal's EOL is appended, then the call waits for a line, which consumes
				// the command echo. A disconnect or timeout surfaces here as an exception.
				SendText(commandWithoutEOL + terminalOptions.OB());

				// this will throw exceptions in case the Session is disconnected or corrupted somehow
				WaitForInternal(ScriptEvent.Line);
			}
		}

		/// <exception cref="TerminalException">No char was read (session has timed out or was disconnected).</exception>
		[BackgroundOperation]
		public char ReadChar()
		{
			return ReadCharInternal();
		}
		private char ReadCharInternal()
		{
			using (AssureOnlyOneThreadUsesMethods(false))
			{
				return ReadUntil(ScriptEvent.Char)[0];
			}
		}

		/// <summary>
		/// Reads a String of characters up to the first CR or CR-LF, or until the time the <see cref="Timeout"/> has elapsed.
		/// </summary>
		/// <returns>Returns the String of characters read.</returns>
		[BackgroundOperation]
		public string ReadLine()
		{
			return ReadLineInternal();
		}
		private string ReadLineInternal()
		{
			using (AssureOnlyOneThreadUsesMethods(false))
			{
				return ReadUntilInternal(ScriptEvent.Line);
			}
		}

		/// <summary>
		/// Reads a String of characters up to the first found prompt or until the <see cref="Timeout"/> period elapses.
		/// </summary>
		/// <returns>Returns the String of characters read.</returns>
		/// <exception cref="TerminalException"><see cref="Prompt"/> is <c>null</c>, or no char was read (session has timed out or was disconnected).</exception>
		[BackgroundOperation]
		public string ReadUntilPrompt()
		{
			if (promptRegex == null)
				throw new TerminalException(TerminalExceptionStatus.OperationFailure, "Cannot perform operation, please specify the Prompt property first.");

			return ReadUntilPromptInternal();
		}
		private string ReadUntilPromptInternal()
		{
			using (AssureOnlyOneThreadUsesMethods(false))
			{
				return ReadUntilInternal(ScriptEvent.Prompt);
			}
		}

		[BackgroundOperation]
		public string ReadUntil(ScriptEvent scriptEvent)
		{
			if (scriptEvent == null)
				throw new ArgumentNullException("scriptEvent", "Value cannot be null.");

			return ReadUntilInternal(scriptEvent);
		}
		private string ReadUntilInternal(ScriptEvent scriptEvent)
		{
			LogScriptMethod("ReadUntil", scriptEvent);

			using (AssureOnlyOneThreadUsesMethods(false))
			{
				try
				{
					// holdingData forces buffering even when HoldReceivedData is off, and the
					// finally block turns it back off. ClearReceivedData runs before waiting so
					// the result contains only this response.
					holdingData = true;
					ClearReceivedData();

					lastResult = WaitForInternal(scriptEvent);
					string res = this.ReceivedDataInternal;

					if (TrimReadUntilResponse)
						res = TrimMatch(res, scriptEvent);

					return res;
				}
				finally
				{
					holdingData = false;
				}
			}
		}
		private string TrimMatch(string text, ScriptEvent events)
		{
			// ScriptEvent.Prompt is unwrapped to its First part before the switch. Composite
			// events are trimmed recursively, one branch after another.
			if (events.Equals(ScriptEvent.Prompt))
				events = events.First;

			switch (events.Id)
			{
				case ScriptEventId.Or:
				case ScriptEventId.And:
					text = TrimMatch(text, events.First);
					text = TrimMatch(text, events.Second);
					break;
				case ScriptEventId.Not:
					text = TrimMatch(text, events.First);
					break;
				case ScriptEventId.WaitForPrompt:
					// Matched as the wait matched it: at the end of the last line, so a mask's * or
					// an earlier copy of the prompt in the output cannot move the cut.
					Match m = new Regex("(?:" + promptRegex + @")\z", promptRegex.Options).Match(text, text.LastIndexOf('\n') + 1);
					if (m.Success)
					{
						// It may be better to TrimMatch(string text, Match m) separately for better performance.
						// But when SendCommand finishes the response is likely to come in one packet so there
						// shouldn't be any difference.
						if (m.Index + m.Length == text.Length)
						{
							text = text.Substring(0, m.Index);
						}
					}
					break;
				case ScriptEventId.Line:
					// Only trailing CR and LF are removed. Other trailing whitespace is kept.
					text = text.TrimEnd(new char[] { '\r', '\n' });
					break;
			}
			return text;
		}

		/// <exception cref="System.ArgumentNullException"><paramref name="events"/> is <c>null</c>.</exception>
		/// <exception cref="TerminalException">No char was read (session has timed out or was disconnected).</exception>
		[BackgroundOperation]
		public string ReadUntil(params ScriptEvent[] events)
		{
			return ReadUntil(ScriptEvent.Or(events));
		}

		/// <summary>
		/// Tries to figure out what the prompt should look like.
		/// </summary>
		/// <remarks>
		/// Works fine for telnet servers that have the prompt written with command:
		/// <example>Username&gt;</example> 
		/// </remarks>
		[BackgroundOperation]
		public void DetectPrompt()
		{
			// Method invocation log
			LogScriptMethod("DetectPrompt", null);

			using (AssureOnlyOneThreadUsesMethods(true))
			{
				// normal procedure:
				// 
				// telnet> enter
				// telnet> username>
				// 
				// handle special cases:
				// 1) telnet prompt scrolled off screen
				// 
				//		telnet>
				//		login:	<- entire screen
				//		
				// 2) command echo ending at 80th column
				//
				// 		telnet>echo X2345678
				//		1112345678			<- 80 chars wide, so ENTER would be
				//				^___written here
				//		
				// solution 2: when do we act? Until 
				// a) we get two valid lines of equal length and
				// b) cursor X is not 0 and
				// c) cursor Y is nonzero
				// or we run out of attempts

				TerminalScreen scr = Terminal.Screen;
				// At least two rows are needed to compare the prompt line with the line above it.
				if (scr.Rows < 2)
					throw new TerminalException("Terminal is too small to automatically detect prompt.");

				try
				{
					holdingData = true; // hold data no matter what the user wants

					int timeout = 400; // initial timeout in ms

					// prompt?
					ScriptEvent promptEvent = ScriptEvent.Delay(timeout);

					int noOfAttempts = 0;
					string detectedPromptLine = "";

					// to prevent writing an empty line (if line == 80 chars) at the beginning
					bool skipEmptyEnter = false;

					// The cursor row is recorded before pressing Enter. A change in the row shows
					// that a fresh prompt line was printed. The bottom row counts as well, because
					// on a scrolling screen the row stays the same.
					int lastPromptLine = scr.CursorTop;

					while (noOfAttempts <= PhysicalLineStartSearchMaxDistance)
					{
						if (scr.CursorLeft > 0) // not at the very start
						{
							if (scr.CursorTop > 0) // cursor is at least one line far from the top
							{
								if (
									lastPromptLine != scr.CursorTop || // really started?
									lastPromptLine == scr.Rows - 1)    // first line on the screen
								{
									string[] linesToCompare;

									// do not include the above horizontal when cursor is on the second row
									if (scr.CursorTop == 1)
										linesToCompare = scr.GetRegionText(0, scr.CursorTop - 1, scr.CursorLeft, 2);
									else
									{
										// Three lines ending at the cursor row are read. If the
										// middle one is blank, the first and third are compared;
										// otherwise the middle and the last. Only the text left of
										// the cursor column is taken, which is the prompt portion.
										linesToCompare = scr.GetRegionText(0, scr.CursorTop - 2, scr.CursorLeft, 3);
										if (linesToCompare[1].Trim().Length == 0)
										{
											// the middle line is empty, compare the first and the last line
											linesToCompare = new string[] { linesToCompare[0], linesToCompare[2] };
										}
										else
										{
											// there is a command following the prompt
											linesToCompare = new string[] { linesToCompare[1], linesToCompare[2] };
										}
									}

									// An empty candidate never matches, so blank lines cannot be
									// detected as a prompt.
									if (linesToCompare[0].Length > 0 && string.CompareOrdinal(linesToCompare[0], linesToCompare[1]) == 0)
									{
										detectedPromptLine = linesToCompare[0];
										break;
									}
								}
							}
						}

						if (scr.CursorLeft > 0)
						{
							// Enter is sent on the first pass and afterwards only when new data
							// has arrived. This keeps it from piling up empty lines while the host
							// is silent.
							if (receivedData.Length > 0 || !skipEmptyEnter)
							{
								// in case we just write a carriage return back at the beginning of
								// the first line, it may still trigger receiving of some message
								// or so but for our algorithm it doesn't matter
								lastPromptLine = scr.CursorTop;
								Send(FunctionKey.Enter);

								skipEmptyEnter = true;
							}
						}

						WaitForInternal(promptEvent);

						// increase timeout
						noOfAttempts++;
						// The wait grows by 15% per attempt, starting at 400 ms. With the limit of
						// 20, up to 21 attempts run, and the last wait is about 400 * 1.15^20,
						// roughly 6500 ms.
						timeout = (int)(timeout * 1.15);
						promptEvent = ScriptEvent.Delay(timeout);
					}

					if (noOfAttempts > PhysicalLineStartSearchMaxDistance)
						throw new TerminalException(TerminalExceptionStatus.OperationFailure, "Unable to detect prompt.");

					// we have the prompt in detectedPrompt, but it might have mask characters
					// in it (like 01:23:45 or 2006/02/01 12:09:34) so we have to
					// convert it to a regular expression using Regexes
					Prompt = PromptDetection.GuessPrompt(detectedPromptLine);
				}
				finally
				{
					holdingData = false; // no need to hold data all the time, user knows when to clear anything and/or to turn holding off
				}
			}
		}

		/// <summary>
		/// Logs the method call with parameters if logwriter is available.
		/// </summary>
		private void LogScriptMethod(string method, ScriptEvent scriptEvent)
		{
			// Method invocation log
			ILogWriterProvider l = terminal.LogWriterProvider;
			ILogWriter w = null;
			if (l != null)
				w = l.LogWriter;

			if (w != null)
				if ((int)w.Level <= (int)LogLevel.Method)
					terminal.Log(LogLevel.Method, "Scripting", "{0}({1})", method, scriptEvent == null ? "" : scriptEvent.ToString(prompt, Timeout));
		}
		private void LogScriptMethod(LogLevel level, string format, params object[] args)
		{
			// Method invocation log
			ILogWriterProvider logWriterProvider = terminal.LogWriterProvider;
			ILogWriter logWriter = null;
			if (logWriterProvider != null)
				logWriter = logWriterProvider.LogWriter;

			if (logWriter != null)
				if ((int)logWriter.Level <= (int)level)
					terminal.Log(level, "Scripting", format, args);
		}

		private void SendRawToEmulation()
		{
			ThrowInvalidWhenNotConnectedException();
			_channelHandler.Send(_responseEscSequenceTemplate, 0, _responseEscSequenceTemplate.Length);
		}
		/// <summary>
		/// Builds a six-byte X10-style report: ESC [ M, then the button byte, then column and row
		/// each offset by 33. Values are capped at 255 so they fit in one byte. For example,
		/// position (10, 5) is sent as bytes 43 and 38.
		/// </summary>
		internal void SendMouseEscSequence(int x, int y, TerminalMouseEvent mevent, TerminalMouseButtons extensions, MouseEventType sigEventType, bool sendsControlStatus, bool sendsShiftStatus, bool sendsMetaStatus)
		{
			// Nothing is sent when no extension is enabled, for an empty event, or for a plain
			// move.
			if ((extensions & (TerminalMouseButtons.B | TerminalMouseButtons.C | TerminalMouseButtons.D)) == 0 || mevent == 0 || mevent == TerminalMouseEvent.Move)
				return;

			// remove consecutive events on the same position
			if ((sigEventType & MouseEventType.B) > 0)
			{
				// the event must be clicked or released
				if ((mevent & (TerminalMouseEvent.Down | TerminalMouseEvent.Up)) == 0)
					return;

				// consecutive clicks on the same position would block further interaction on the remote
				// host if we don't block them here
				if (_lastX == x && _lastY == y)
					return;
				_lastX = x;
				_lastY = y;
			}

			x = Math.Min(255, (33 + x));
			y = Math.Min(255, (33 + y));

			this._responseEscSequenceTemplate[0] = 27;
			this._responseEscSequenceTemplate[1] = (byte)'[';
			this._responseEscSequenceTemplate[2] = (byte)'M';
			this._responseEscSequenceTemplate[4] = (byte)x;
			this._responseEscSequenceTemplate[5] = (byte)y;

			int eventCode = 32;

			if (sendsControlStatus)
				eventCode |= 16;
			if (sendsShiftStatus)
				eventCode |= 4;
			if (sendsMetaStatus)
				eventCode |= 8;

			// The base code is 32. Shift, Meta and Control add 4, 8 and 16, and motion adds
			// another 32. A release uses button value 3.
			if (sigEventType == MouseEventType.C)
				eventCode = eventCode + 32;

			// mouse up / disable the specified extensions
			if (sigEventType == MouseEventType.B)
			{
				this._responseEscSequenceTemplate[3] = (byte)(eventCode | 3);
				SendRawToEmulation();

				this._enabledMouseExtensions &= ~extensions;
				_lastX = _lastY = -1;
				return;
			}

			if (MissingExtension(sigEventType, extensions, TerminalMouseButtons.B))
			{
				this._responseEscSequenceTemplate[3] = (byte)eventCode;
				SendRawToEmulation();
			}
			else if (MissingExtension(sigEventType, extensions, TerminalMouseButtons.D))
			{
				this._responseEscSequenceTemplate[3] = (byte)(eventCode | 1);
				SendRawToEmulation();
			}
			else if (MissingExtension(sigEventType, extensions, TerminalMouseButtons.C))
			{
				this._responseEscSequenceTemplate[3] = (byte)(eventCode | 2);
				SendRawToEmulation();
			}

			// Enabled extensions are tracked so a press for an already enabled button is not sent
			// again until a release clears it.
			this._enabledMouseExtensions |= extensions;
		}
		/// <summary>
		/// For motion, every requested button is reported. For other events, a button is reported
		/// only if it is requested and not already enabled.
		/// </summary>
		private bool MissingExtension(MouseEventType eventType, TerminalMouseButtons extension, TerminalMouseButtons flag)
		{
			if (eventType == MouseEventType.C)
				return (extension & flag) > 0;
			if ((extension & flag) > 0 && (this._enabledMouseExtensions & flag) == 0)
				return true;
			return false;
		}


		bool IDataReceivedRaiser.HasDataReceivedEvents
		{
			get { return dataReceivedEventsChain != null; }
		}
		/// <summary>
		/// The chain is read twice here: once for the null check and once for the call.
		/// </summary>
		void IDataReceivedRaiser.SendToEvents(StringBuilder sb, StringBuilder rsb)
		{
			if (dataReceivedEventsChain != null)
				dataReceivedEventsChain(this, new DataReceivedEventArgs(sb.ToString(), rsb.ToString()));
		}

		private void AddPacketDataToReceivedDataString(StringBuilder pd)
		{
			if (holdReceivedData || holdingData)
			{
				string str = pd.ToString();

				receivedData.Append(str);
			}
		}

		/// <summary>
		/// Lock-object handling class.
		/// </summary>
		private class Locker
		{
			private class LockController : IDisposable
			{
				private readonly object obj;
				public LockController(object lobj)
				{
					obj = lobj;
				}

				#region IDisposable Members

				public void Dispose()
				{
					Monitor.Exit(obj);
					GC.SuppressFinalize(this);
				}

				#endregion

				/// <summary>
				/// Reaching the finalizer means Dispose was never called, so the monitor was left
				/// held. Dispose suppresses finalization, which keeps this from running on the
				/// normal path.
				/// </summary>
				~LockController()
				{
					throw new InvalidOperationException("Object never unlocked.");
				}
			}
			readonly object obj;
			public Locker() { obj = new object(); }
			public IDisposable Enter()
			{
				// Non-blocking by design: a second thread using the same object fails immediately
				// with InvalidOperationException instead of waiting. Monitor is reentrant, so the
				// thread that already holds the lock can enter again, which lets public methods
				// nest calls to other locked methods.
				if (!Monitor.TryEnter(obj))
					throw new InvalidOperationException("Object is being used by another thread.");

				return new LockController(this.obj);
			}
		}
	}
}
