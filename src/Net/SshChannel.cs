namespace Rebex.Net
{
	using System;
	using System.Globalization;

	/// <summary>
	/// One channel of an SSH session (RFC 4254): requests, data both ways within the windows,
	/// EOF, close and the exit status. It reads from the session only on the caller's thread.
	/// </summary>
	public class SshChannel
	{
		private readonly SshSession session;
		private readonly uint id;
		private readonly int windowSize;
		private uint remoteId;
		private uint remoteWindow;
		private int remoteMaxPacket;
		private int localWindow;
		private int consumed;

		private SshChannelState state;
		private string openError;
		private bool eofReceived;
		private bool closeSent;
		private bool closeReceived;
		private int pendingReplies;
		private bool requestFailed;

		private byte[] buffer = new byte[8192];
		private int bufferStart;
		private int bufferEnd;

		private SshChannelExtendedDataMode extendedDataMode;
		private SshChannelExitStatus exitStatus;
		private int terminalWidth;
		private int terminalHeight;

		internal SshChannel(SshSession session, uint id, int windowSize)
		{
			this.session = session;
			this.id = id;
			this.windowSize = windowSize;
			this.localWindow = windowSize;
		}

		#region properties

		public SshSession Session
		{
			get { return this.session; }
		}

		internal uint Id
		{
			get { return this.id; }
		}

		internal string OpenError
		{
			get { return this.openError; }
		}

		public SshChannelState State
		{
			get { return this.state; }
		}

		public SshChannelExtendedDataMode ExtendedDataMode
		{
			get { return this.extendedDataMode; }
			set { this.extendedDataMode = value; }
		}

		/// <summary>
		/// The remote program's exit status; null until it exits.
		/// </summary>
		public SshChannelExitStatus ExitStatus
		{
			get { return this.exitStatus; }
		}

		public int TerminalWidth
		{
			get { return this.terminalWidth; }
		}

		public int TerminalHeight
		{
			get { return this.terminalHeight; }
		}

		/// <summary>
		/// Bytes received and not read yet.
		/// </summary>
		public int Available
		{
			get { return this.bufferEnd - this.bufferStart; }
		}

		/// <summary>
		/// Processes what the server has already sent, then returns Available.
		/// </summary>
		public int GetAvailable()
		{
			if (this.state == SshChannelState.Connected && this.session.CanProcessPackets)
				this.session.ProcessIncoming(false);
			return Available;
		}

		#endregion

		#region requests

		public void RequestExec(string command)
		{
			if (command == null)
				throw new ArgumentNullException("command");
			Request("exec", true, command);
		}

		public void RequestShell()
		{
			Request("shell", true);
		}

		public void RequestPseudoTerminal(string terminalType, int columns, int rows)
		{
			if (terminalType == null)
				throw new ArgumentNullException("terminalType");
			// no terminal modes: only TTY_OP_END
			Request("pty-req", true, terminalType, (uint)columns, (uint)rows, 0u, 0u, new byte[] { 0 });
			this.terminalWidth = columns;
			this.terminalHeight = rows;
		}

		public void SetTerminalSize(int columns, int rows)
		{
			Request("window-change", false, (uint)columns, (uint)rows, 0u, 0u);
			this.terminalWidth = columns;
			this.terminalHeight = rows;
		}

		/// <summary>
		/// Sends a break of the given length in milliseconds (RFC 4335).
		/// </summary>
		public void SendBreak(int milliseconds)
		{
			Request("break", false, (uint)milliseconds);
		}

		/// <summary>
		/// Sends a channel request; with wantReply, waits for the answer and throws on failure.
		/// </summary>
		private void Request(string type, bool wantReply, params object[] data)
		{
			EnsureConnected();
			object[] fields = new object[data.Length + 3];
			fields[0] = this.remoteId;
			fields[1] = type;
			fields[2] = wantReply;
			data.CopyTo(fields, 3);
			this.session.QY(new SshMessage(SshMessageType.ChannelRequest, fields), true);
			if (!wantReply)
				return;

			this.pendingReplies++;
			this.requestFailed = false;
			while (this.pendingReplies > 0 && this.state == SshChannelState.Connected)
				this.session.ProcessPacket();
			if (this.requestFailed)
				throw new SshException(string.Format(CultureInfo.InvariantCulture, "The server refused the '{0}' request.", type), null, SshExceptionStatus.OperationFailure);
			if (this.pendingReplies > 0)
				throw new SshException("The channel was closed.", null, SshExceptionStatus.ConnectionClosed);
		}

		private void EnsureConnected()
		{
			if (this.state != SshChannelState.Connected || this.closeSent)
				throw new SshException("The channel is not open.", null, SshExceptionStatus.ConnectionClosed);
		}

		#endregion

		#region data

		/// <summary>
		/// Sends data, waiting for the server's window when it is used up.
		/// </summary>
		public int Send(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			if (offset < 0 || count < 0 || offset + count > buffer.Length)
				throw new ArgumentOutOfRangeException("count");

			int sent = 0;
			lock (this.session.SyncRoot)
			{
				while (sent < count)
				{
					EnsureConnected();
					if (this.remoteWindow == 0)
					{
						this.session.ProcessPacket();
						continue;
					}
					int chunk = (int)Math.Min((uint)Math.Min(count - sent, this.remoteMaxPacket), this.remoteWindow);
					byte[] data = new byte[chunk];
					Array.Copy(buffer, offset + sent, data, 0, chunk);
					this.remoteWindow -= (uint)chunk;
					sent += chunk;
					this.session.QY(new SshMessage(SshMessageType.ChannelData, this.remoteId, data), sent == count);
				}
			}
			return sent;
		}

		/// <summary>
		/// Reads received data, waiting for some when none is there; 0 once the server sent EOF
		/// or closed the channel.
		/// </summary>
		public int Receive(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException("buffer");
			if (offset < 0 || count < 0 || offset + count > buffer.Length)
				throw new ArgumentOutOfRangeException("count");

			lock (this.session.SyncRoot)
			{
				while (Available == 0 && this.state == SshChannelState.Connected && !this.eofReceived)
					this.session.ProcessPacket();

				int n = Math.Min(count, Available);
				Array.Copy(this.buffer, this.bufferStart, buffer, offset, n);
				this.bufferStart += n;
				Consume(n);
				return n;
			}
		}

		/// <summary>
		/// Gives the server more window once half of it has been read.
		/// </summary>
		private void Consume(int count)
		{
			this.consumed += count;
			if (this.consumed >= this.windowSize / 2 && this.state == SshChannelState.Connected && !this.closeSent && !this.eofReceived)
			{
				this.session.QY(new SshMessage(SshMessageType.ChannelWindowAdjust, this.remoteId, (uint)this.consumed), true);
				this.localWindow += this.consumed;
				this.consumed = 0;
			}
		}

		/// <summary>
		/// SelectRead: true when data can be read or the server will send no more; waits up to
		/// microSeconds (negative: forever).
		/// </summary>
		public bool Poll(int microSeconds, SocketSelectMode mode)
		{
			DateTime end = DateTime.UtcNow.AddTicks(Math.Max(0, microSeconds) * 10L);
			while (true)
			{
				if (Available > 0 || this.state != SshChannelState.Connected || this.eofReceived || !this.session.CanProcessPackets)
					return true;
				int left = microSeconds < 0 ? -1 : (int)Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds);
				if (microSeconds >= 0 && left == 0 && !this.session.HasData)
					return false;
				if (!this.session.WaitForData(left < 0 ? 0 : Math.Max(1, left)))
					return false;
				this.session.ProcessPacket();
			}
		}

		/// <summary>
		/// Waits (up to the session's timeout) until there is something to read.
		/// </summary>
		public void EnsureReadable()
		{
			if (Available > 0 || this.state != SshChannelState.Connected || this.eofReceived)
				return;
			if (!this.session.WaitForData(this.session.Timeout))
				throw new SshException("The server did not respond within the timeout.", null, SshExceptionStatus.Timeout);
		}

		/// <summary>
		/// Processes what the server has sent; with wait, blocks for at least one message.
		/// </summary>
		public void ProcessIncoming(bool wait)
		{
			this.session.ProcessIncoming(wait);
		}

		private void Append(byte[] data)
		{
			if (this.bufferEnd + data.Length > this.buffer.Length)
			{
				int available = Available;
				byte[] target = this.buffer;
				if (available + data.Length > this.buffer.Length)
					target = new byte[Math.Max(this.buffer.Length * 2, available + data.Length)];
				Array.Copy(this.buffer, this.bufferStart, target, 0, available);
				this.buffer = target;
				this.bufferStart = 0;
				this.bufferEnd = available;
			}
			data.CopyTo(this.buffer, this.bufferEnd);
			this.bufferEnd += data.Length;
		}

		#endregion

		#region closing

		/// <summary>
		/// Sends CLOSE and waits for the server's.
		/// </summary>
		public void Close()
		{
			if (this.state == SshChannelState.Connected && !this.closeSent && this.session.CanProcessPackets)
			{
				this.closeSent = true;
				this.session.QY(new SshMessage(SshMessageType.ChannelClose, this.remoteId), true);
			}
			while (this.state == SshChannelState.Connected && this.session.CanProcessPackets)
				this.session.ProcessPacket();
			SetClosed();
		}

		internal void SetClosed()
		{
			this.state = SshChannelState.Closed;
			this.session.RemoveChannel(this);
		}

		#endregion

		#region incoming

		/// <summary>
		/// Handles one channel message; the reader stands after the recipient channel.
		/// </summary>
		internal void Handle(SshMessageType type, SshDataReader reader)
		{
			switch (type)
			{
				case SshMessageType.ChannelOpenConfirmation:
					this.remoteId = reader.T();
					this.remoteWindow = reader.T();
					this.remoteMaxPacket = (int)Math.Min(reader.T(), 32768u);
					this.state = SshChannelState.Connected;
					break;

				case SshMessageType.ChannelOpenFailure:
					uint reason = reader.T();
					this.openError = string.Format(CultureInfo.InvariantCulture, "The server refused to open the channel ({0}): {1}", reason, reader.Z());
					break;

				case SshMessageType.ChannelWindowAdjust:
					this.remoteWindow += reader.T();
					break;

				case SshMessageType.ChannelData:
					Received(reader.V(), false);
					break;

				case SshMessageType.ChannelExtendedData:
					reader.T();
					Received(reader.V(), this.extendedDataMode == SshChannelExtendedDataMode.Discard);
					break;

				case SshMessageType.ChannelEof:
					this.eofReceived = true;
					break;

				case SshMessageType.ChannelClose:
					this.closeReceived = true;
					if (!this.closeSent && this.session.CanProcessPackets)
					{
						this.closeSent = true;
						this.session.QY(new SshMessage(SshMessageType.ChannelClose, this.remoteId), true);
					}
					SetClosed();
					break;

				case SshMessageType.ChannelRequest:
					HandleRequest(reader);
					break;

				case SshMessageType.ChannelSuccess:
				case SshMessageType.ChannelFailure:
					if (this.pendingReplies > 0)
					{
						this.pendingReplies--;
						if (type == SshMessageType.ChannelFailure)
							this.requestFailed = true;
					}
					break;
			}
		}

		private void Received(byte[] data, bool discard)
		{
			if (data.Length > this.localWindow)
				throw new SshException(SshDisconnectReason.ProtocolError, "The server sent more data than the window allows.");
			this.localWindow -= data.Length;
			if (discard)
			{
				Consume(data.Length);
				return;
			}
			Append(data);
		}

		private void HandleRequest(SshDataReader reader)
		{
			string type = reader.Z();
			bool wantReply = reader.R();
			switch (type)
			{
				case "exit-status":
					this.exitStatus = new SshChannelExitStatus();
					this.exitStatus.SetExitCode(reader.T());
					break;

				case "exit-signal":
					this.exitStatus = new SshChannelExitStatus();
					string signal = reader.Z();
					bool coreDumped = reader.R();
					this.exitStatus.SetSignal(signal, coreDumped, reader.Z());
					break;
			}
			if (wantReply && !this.closeSent)
				this.session.QY(new SshMessage(SshMessageType.ChannelFailure, this.remoteId), true);
		}

		#endregion
	}
}
