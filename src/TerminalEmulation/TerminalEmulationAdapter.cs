using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Base class that implements common features of all <see cref="T:Rebex.TerminalEmulation.TerminalEmulationAdapter" />s.
	/// </summary>
	internal class TerminalEmulationAdapter : IChannelWriter, IChannelReader
	{
		private readonly object syncRoot;

		private readonly byte[] receiveBuffer;

		private readonly char[] charBuffer;

		private int receivedCount;

		private readonly MemoryStream sendStream;

		private readonly StringBuilder readBuffer;

		private int readPosition;

		private ShellChannel channel;

		private TerminalOptions options;

		private DecodingMode decodingMode;

		private Encoding encoding;

		private Decoder decoder;

		private int? exitCode;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Rebex.TerminalEmulation.TerminalEmulationAdapter" /> class.
		/// </summary>
		public TerminalEmulationAdapter()
		{
			this.syncRoot = new object();
			// Sized to hold one Receive call; ReadAll asks for at most the free space after any
			// bytes kept back from a cut-off multibyte sequence.
			this.receiveBuffer = new byte[32768];
			// Used both as decode output and, in table mode, as the 256-entry byte-to-char lookup
			// filled by DecodingModeSelector.Q, so it must stay at least 256 long.
			this.charBuffer = new char[256];
			// Send(string) rebuilds its bytes here, and this stream is also the lock that keeps
			// sends, resizes and breaks from interleaving on the channel.
			this.sendStream = new MemoryStream(4);
			this.readBuffer = new StringBuilder();
			((IChannelReader)this).EB();
		}

		/// <summary>Is a shell channel bound?</summary>
		public bool U
		{
			get
			{
				return this.channel != null;
			}
		}

		/// <summary>Shell channel</summary>
		public ShellChannel Channel
		{
			get
			{
				return this.channel;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the shell channel is connected.
		/// </summary>
		/// <value>
		///     <c>true</c> if connected; otherwise, <c>false</c>.
		/// </value>
		public bool IsConnected
		{
			get
			{
				ShellChannel pb = this.channel;
				return pb != null && pb.Connected;
			}
		}

		/// <summary>Binds the specified shell channel.</summary>
		/// <param name="channel">The shell channel.</param>
		public void Bind(ShellChannel channel)
		{
			bool flag = false;
			try
			{
				Monitor.Enter(this.syncRoot, ref flag);
				// Any bytes left from the old channel would otherwise be decoded as the start of
				// the new session's data.
				this.receivedCount = 0;
				this.readBuffer.Length = 0;
				this.readPosition = 0;
				this.channel = channel;
				this.exitCode = default(int?);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(this.syncRoot);
				}
			}
		}

		/// <summary>Gets terminal emulation options.</summary>
		/// <value>The options.</value>
		public TerminalOptions Options
		{
			get
			{
				return this.options;
			}
		}

		/// <summary>
		/// Sets the options.
		/// </summary>
		/// <param name="options">The options.</param>
		public void SetOptions(TerminalOptions options)
		{
			this.options = options;
			((IChannelReader)this).EB();
		}

		/// <summary>
		/// Determines whether data is available on the peer.
		/// </summary>
		/// <param name="timeout">Timeout in microseconds.</param>
		/// <returns>
		/// 0 on timeout, 1 if new data is available and -1
		/// when the channel is closed.</returns>
		public int Poll(int timeout)
		{
			bool flag = false;
			int result;
			try
			{
				Monitor.Enter(this.syncRoot, ref flag);
				if (this.channel == null)
				{
					result = -1;
				}
				else
				{
					// Any result other than NoData or DataAvailable counts as closed, so the
					// channel is dropped and later calls see no channel.
					switch (this.channel.Poll(timeout))
					{
					case PollResult.NoData:
						result = 0;
						break;
					case PollResult.DataAvailable:
						result = 1;
						break;
					default:
						this.DB();
						result = -1;
						break;
					}
				}
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(this.syncRoot);
				}
			}
			return result;
		}

		/// <summary>
		/// Is there a character in the reading buffer or is the channel connected?
		/// </summary>
		bool IChannelReader.V
		{
			get
			{
				bool flag = false;
				bool result;
				try
				{
					Monitor.Enter(this.syncRoot, ref flag);
					if (this.readBuffer.Length > this.readPosition)
					{
						result = true;
					}
					else
					{
						result = this.IsConnected;
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(this.syncRoot);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Determines whether data is available in the reading buffer or on the peer.
		/// </summary>
		/// <param name="timeout">Timeout in microseconds.</param>
		/// <returns>
		/// 0 if <see cref="M:Rebex.TerminalEmulation.TerminalEmulationAdapter.Poll(System.Int32)" /> timeouts, 1 if new data is available and -1
		/// when the channel is closed.</returns>
		int IChannelReader.AB(int timeout)
		{
			bool flag = false;
			int result;
			try
			{
				Monitor.Enter(this.syncRoot, ref flag);
				if (this.readBuffer.Length > this.readPosition)
				{
					result = 1;
				}
				else
				{
					// Poll takes syncRoot again; Monitor is reentrant, so this nested enter from
					// the same thread does not block.
					result = this.Poll(timeout);
				}
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(this.syncRoot);
				}
			}
			return result;
		}

		/// <summary>
		/// Gets a width of the screen currently negotiated with the peer or 0 if no channel is bound.
		/// </summary>
		public int TerminalWidth
		{
			get
			{
				ShellChannel pb = this.channel;
				int result;
				if (pb == null)
				{
					result = 0;
				}
				else
				{
					result = pb.TerminalWidth;
				}
				return result;
			}
		}

		/// <summary>
		/// Gets a height of the screen currently negotiated with the peer or 0 if no channel is bound.
		/// </summary>
		public int TerminalHeight
		{
			get
			{
				ShellChannel pb = this.channel;
				int result;
				if (pb == null)
				{
					result = 0;
				}
				else
				{
					result = pb.TerminalHeight;
				}
				return result;
			}
		}

		/// <summary>
		/// Gets a current encoding.
		/// </summary>
		Encoding IChannelReader.FB
		{
			get
			{
				return this.encoding;
			}
		}

		/// <summary>
		/// Updates encoding (after terminal options were changed) and returns true if encoding was changed.
		/// </summary>
		bool IChannelReader.EB()
		{
			// Without options, ASCII is used; this runs from the constructor before any options
			// are set.
			Encoding fB = (this.options != null) ? this.options.Encoding : EncodingTools.ASCII;
			// Reference comparison: an equal but distinct Encoding instance still resets the
			// decoder and any partial state it held.
			if (this.encoding == fB)
			{
				return false;
			}
			this.encoding = fB;
			this.decoder = this.encoding.GetDecoder();
			// The mode picks one of three paths in ReadAll: a stateful decoder, a manual UTF-8
			// splitter, or a single-byte table.
			this.decodingMode = DecodingModeSelector.Q(this.encoding, this.charBuffer);
			return true;
		}

		/// <summary>
		/// Reads the next character in the buffer. Returns false if there are no characters to read.
		/// </summary>
		/// <param name="c">The character.</param>
		/// <param name="remaining">A number of characters remaining in the buffer.</param>
		bool IChannelReader.BB(out char c, out int remaining)
		{
			bool flag = false;
			bool result;
			try
			{
				Monitor.Enter(this.syncRoot, ref flag);
				int num = this.readBuffer.Length - this.readPosition;
				if (num == 0)
				{
					// Once fully consumed, the buffer is emptied rather than grown, so it only
					// holds characters not yet read.
					this.readPosition = 0;
					this.readBuffer.Length = 0;
					if (this.ReadAll(this.readBuffer) == 0)
					{
						c = '\0';
						remaining = 0;
						result = false;
						return result;
					}
				}
				else if (num < 32 && this.channel.Poll(0) == PollResult.DataAvailable)
				{
					this.readBuffer.Remove(0, this.readPosition);
					this.readPosition = 0;
					this.ReadAll(this.readBuffer);
				}
				c = this.readBuffer[this.readPosition++];
				remaining = this.readBuffer.Length - this.readPosition;
				result = true;
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(this.syncRoot);
				}
			}
			return result;
		}

		/// <summary>
		/// Reads all data available on the shell channel.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns>Number of characters in the buffer.</returns>
		public int ReadAll(StringBuilder buffer)
		{
			bool flag = false;
			int result;
			try
			{
				Monitor.Enter(this.syncRoot, ref flag);
				if (this.channel == null)
				{
					result = 0;
				}
				else
				{
					// Appends after any bytes kept back from an earlier call, so a sequence cut at
					// the end of one receive is completed by the next.
					int num = this.channel.Receive(this.receiveBuffer, this.receivedCount, this.receiveBuffer.Length - this.receivedCount);
					if (num == 0)
					{
						// Zero bytes means the peer closed the channel, so it is closed and
						// unbound here.
						this.DB();
						result = 0;
					}
					else
					{
						this.receivedCount += num;
						int num2 = 0;
						int i = 0;
						while (i < this.receivedCount)
						{
							char c;
							switch (this.decodingMode)
							{
							case DecodingMode.C:
							{
								int num3 = Math.Min(this.receivedCount - i, this.charBuffer.Length);
								// flush is false, so the decoder keeps an incomplete trailing
								// sequence internally and finishes it on the next call; no bytes
								// are kept back in this mode.
								num = this.decoder.GetChars(this.receiveBuffer, i, num3, this.charBuffer, 0, false);
								buffer.Append(this.charBuffer, 0, num);
								num2 += num;
								i += num3;
								continue;
							}
							case DecodingMode.B:
							{
								int num4 = (int)this.receiveBuffer[i];
								if (num4 < 128)
								{
									c = (char)num4;
									i++;
									break;
								}
								// The lead byte gives the sequence length: 110xxxxx is 2 bytes,
								// 1110xxxx is 3, 11110xxx is 4. A stray continuation byte or
								// invalid lead becomes one replacement character and only that
								// byte is skipped.
								if ((num4 & 224) == 192)
								{
									num4 = 2;
								}
								else if ((num4 & 240) == 224)
								{
									num4 = 3;
								}
								else if ((num4 & 248) == 240)
								{
									num4 = 4;
								}
								else
								{
									c = '�';
									i++;
									break;
								}
								// Incomplete sequence: for example, a 3-byte lead at i = 99 with
								// 100 bytes received. The 1 byte from i onward moves to the front
								// and the count returned covers only the characters decoded so
								// far.
								if (i + num4 - 1 >= this.receivedCount)
								{
									int num5 = this.receivedCount - i;
									Array.Copy(this.receiveBuffer, i, this.receiveBuffer, 0, num5);
									this.receivedCount = num5;
									result = num2;
									return result;
								}
								// A 4-byte sequence decodes to a surrogate pair, so more than one
								// character can be appended here.
								num = this.encoding.GetChars(this.receiveBuffer, i, num4, this.charBuffer, 0);
								buffer.Append(this.charBuffer, 0, num);
								num2 += num;
								i += num4;
								continue;
							}
							default:
								// Table mode: each byte is an index into the 256-entry map built
								// from the encoding.
								c = this.charBuffer[(int)this.receiveBuffer[i]];
								i++;
								break;
							}
							buffer.Append(c);
							num2++;
						}
						// Reached only when every byte was used, so nothing is kept back for the
						// next call.
						this.receivedCount = 0;
						result = num2;
					}
				}
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(this.syncRoot);
				}
			}
			return result;
		}

		public void Send(string data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			// The channel is read once into a local, so a concurrent unbind cannot null it between
			// the check and the send; sending with no channel is silently dropped.
			ShellChannel pb = this.channel;
			if (pb == null)
			{
				return;
			}
			bool flag = false;
			MemoryStream obj = null;
			try
			{
				Monitor.Enter(obj = this.sendStream, ref flag);
				if (this.options.FunctionKeysMode == FunctionKeysMode.Pick)
				{
					this.sendStream.SetLength(0L);
					byte[] array = new byte[4];
					for (int i = 0; i < data.Length; i++)
					{
						// Characters from U+E000 to U+E0FF carry raw bytes, such as function-key
						// codes, in their low 8 bits and skip the encoding. For example, U+E01B is
						// sent as byte 0x1B.
						if (data[i] < '\ue000' || data[i] > '\ue0ff')
						{
							// Array of 4 fits one encoded character in common encodings; lone
							// surrogates are encoded one at a time here, not as pairs.
							int num = this.options.Encoding.GetBytes(data, i, 1, array, 0);
							this.sendStream.Write(array, 0, num);
						}
						else
						{
							this.sendStream.WriteByte((byte)((int)data[i] & 255));
						}
					}
					// GetBuffer gives the underlying array, which may be longer than the data, so
					// only Length bytes are sent.
					pb.Send(this.sendStream.GetBuffer(), 0, (int)this.sendStream.Length);
				}
				else
				{
					byte[] array2 = this.options.Encoding.GetBytes(data);
					pb.Send(array2, 0, array2.Length);
				}
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(obj);
				}
			}
		}

		public void Send(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			ShellChannel pb = this.channel;
			if (pb == null)
			{
				return;
			}
			bool flag = false;
			MemoryStream obj = null;
			try
			{
				Monitor.Enter(obj = this.sendStream, ref flag);
				pb.Send(data, 0, data.Length);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(obj);
				}
			}
		}

		public void Send(byte[] data, int offset, int count)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			ShellChannel pb = this.channel;
			if (pb == null)
			{
				return;
			}
			bool flag = false;
			MemoryStream obj = null;
			try
			{
				Monitor.Enter(obj = this.sendStream, ref flag);
				pb.Send(data, offset, count);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(obj);
				}
			}
		}

		/// <summary>
		/// Sends the specified data.
		/// </summary>
		/// <param name="data">The data.</param>
		void IChannelWriter.W(string data)
		{
			// Null or empty text is ignored here, while the public Send throws on null.
			if (data == null || data.Length == 0)
			{
				return;
			}
			this.Send(data);
		}

		void IChannelWriter.W(byte[] data, int offset, int count)
		{
			if (count == 0)
			{
				return;
			}
			this.Send(data, offset, count);
		}

		/// <summary>
		/// Closes the shell channel.
		/// </summary>
		public void DB()
		{
			bool flag = false;
			try
			{
				Monitor.Enter(this.syncRoot, ref flag);
				if (this.channel == null)
				{
					return;
				}
				this.channel.Close();
				// The exit code is read after Close and only for remote-execute channels;
				// otherwise it stays null.
				if ((this.channel.Options & ShellChannelOptions.RemoteExecute) != 0)
				{
					this.exitCode = new int?(this.channel.ExitCode);
				}
				this.receivedCount = 0;
				this.readBuffer.Length = 0;
				this.readPosition = 0;
				// Clearing the channel makes the poll and read paths report closed and the send
				// paths do nothing.
				this.channel = null;
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(this.syncRoot);
				}
			}
		}

		/// <summary>
		/// Changes the terminal size.
		/// </summary>
		/// <param name="width">New width.</param>
		/// <param name="height">New height.</param>
		public void SetTerminalSize(int width, int height)
		{
			ShellChannel pb = this.channel;
			if (pb == null)
			{
				return;
			}
			bool flag = false;
			MemoryStream obj = null;
			try
			{
				Monitor.Enter(obj = this.sendStream, ref flag);
				pb.SetTerminalSize(width, height);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(obj);
				}
			}
		}

		/// <summary>
		/// Sends the break signal.
		/// </summary>
		/// <param name="length">The length.</param>
		public void Z(int length)
		{
			ShellChannel pb = this.channel;
			if (pb == null)
			{
				return;
			}
			bool flag = false;
			MemoryStream obj = null;
			try
			{
				Monitor.Enter(obj = this.sendStream, ref flag);
				pb.SendBreak(length);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(obj);
				}
			}
		}

		/// <summary>
		/// The exit code or null if it was not provided by the peer.
		/// </summary>
		/// <value>The exit code.</value>
		public int? CB
		{
			get
			{
				return this.exitCode;
			}
		}

		/// <summary>
		/// Returns exit code if provided or <paramref name="defaultValue" /> if not.
		/// </summary>
		/// <param name="defaultValue">Value to be used when exit code is not available.</param>
		/// <returns>
		/// Returns exit code if provided or <paramref name="defaultValue" /> if not.
		/// </returns>
		public int GetExitCode(int defaultValue)
		{
			if (this.exitCode != null)
			{
				return this.exitCode.Value;
			}
			return defaultValue;
		}

		/// <summary>
		/// Specifies whether to receive extended data as data from the normal stream.
		/// </summary>
		public bool TreatExtendedDataAsNormal
		{
			get
			{
				return this.channel.TreatExtendedDataAsNormal;
			}
			set
			{
				this.channel.TreatExtendedDataAsNormal = value;
			}
		}
	}
}
