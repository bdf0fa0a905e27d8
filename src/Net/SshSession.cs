/*
 * Runs the client side of an SSH 2.0 connection over one socket, all on the caller's thread.
 * Negotiate exchanges identification lines and runs the first key exchange, which fixes the
 * session id that key derivation and every authentication signature depend on; Authenticate then
 * requests the ssh-userauth service and tries methods, and channels can be opened only after a
 * login succeeded. Outgoing messages go through QY, which encodes them with the current encoder
 * and gathers the bytes in pending until a flush or a read. Incoming bytes are buffered in
 * inBuffer, cut into packets by the current decoder, and filtered by ReceiveMessage, which handles
 * transport messages, including a server-started key re-exchange, before any caller sees them.
 */
namespace Rebex.Net
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using Rebex.Helpers;
	using Rebex.Security.Authentication;
	using Rebex.Security.Cryptography;

	/// <summary>
	/// One SSH connection over a connected socket: the transport (version exchange, key exchange,
	/// packets), user authentication and the channels. Every call runs on the caller and reads what
	/// the server sent only when it needs it; sending and processing a packet hold one lock, so a
	/// reading thread and a sending thread can share a channel, and a key re-exchange holds sends back.
	/// </summary>
	public class SshSession
		: NetworkSession, IDisposable
	{
		/// <summary>
		/// Sent followed by CR LF, and the same bytes also enter the exchange hash, so both uses
		/// must stay the same string.
		/// </summary>
		private const string ClientIdentification = "SSH-2.0-DeviceTester_1.0";
		/// <summary>
		/// Largest packet_length accepted from the server, 263168 bytes; ReceivePacket treats
		/// anything above it as a protocol error.
		/// </summary>
		private const int MaxPacketLength = 256 * 1024 + 1024;
		/// <summary>
		/// The maximum packet size announced in CHANNEL_OPEN for each channel this session opens.
		/// </summary>
		private const int ChannelMaxPacket = 32768;

		private readonly ISocket socket;
		private Encoding encoding = Encoding.UTF8;
		/// <summary>
		/// Default wait of 60 seconds that Fill applies to each read from the socket.
		/// </summary>
		private int timeout = 60000;
		private SshOptions options;
		private SshParameters parameters = new SshParameters();

		private string serverIdentification;
		/// <summary>
		/// Null until the first key exchange ends; then it holds that exchange's hash for the rest
		/// of the connection and marks the session as negotiated.
		/// </summary>
		private byte[] sessionId;
		private SshPublicKey serverKey;
		private string cipher;
		private bool authenticated;
		private bool serviceAccepted;
		private bool delayedCompression;
		/// <summary>
		/// True while KeyExchange runs, so ReceiveMessage hands a KEXINIT back to it instead of
		/// starting another exchange.
		/// </summary>
		private bool inKeyExchange;
		private bool closed;

		/// <summary>
		/// Both codecs start plain and are replaced at the end of every key exchange.
		/// </summary>
		private PacketCodec encoder = new PlainPacketCodec();
		private PacketCodec decoder = new PlainPacketCodec();
		/// <summary>
		/// Scratch space for one encoded packet; QY enlarges it when a payload needs more room.
		/// </summary>
		private byte[] outPacket = new byte[1024];
		/// <summary>
		/// Encoded packets not yet written to the socket; Flush empties it, and every read flushes
		/// it first so the server has the requests before the client waits for replies.
		/// </summary>
		private readonly System.IO.MemoryStream pending = new System.IO.MemoryStream();
		private readonly object syncRoot = new object();
		/// <summary>
		/// Holds one packet while it is decoded; ReceivePacket replaces it with a larger array for
		/// long packets.
		/// </summary>
		private byte[] inPacket = new byte[1024];
		/// <summary>
		/// Raw bytes from the socket; the range from inPosition up to inLength is the part not yet
		/// consumed.
		/// </summary>
		private readonly byte[] inBuffer = new byte[65536];
		private int inPosition;
		private int inLength;

		/// <summary>
		/// Open channels by local id; ProcessPacketLocked looks up the recipient of each channel
		/// message here.
		/// </summary>
		private readonly Dictionary<uint, SshChannel> channels = new Dictionary<uint, SshChannel>();
		/// <summary>
		/// Local channel ids count up from 0, one per OpenChannel call.
		/// </summary>
		private uint nextChannelId;

		/// <summary>
		/// The method list from the latest USERAUTH_FAILURE; it stays null until the server has
		/// sent one, which is how Authenticate knows the "none" probe is still to be tried.
		/// </summary>
		private string[] authMethods;
		/// <summary>
		/// The mechanism OID from the server's GSSAPI response; TryMethod sets it and resets it to
		/// null for every other reply, and TryGssApiContext reads it.
		/// </summary>
		private byte[] lastGssApiOid;

		public event SshMessageEventHandler BannerReceived;
		public event SshFingerprintEventHandler FingerprintCheck;
		public event SshAuthenticationRequestEventHandler AuthenticationRequest;

		/// <summary>
		/// Takes a socket that is already connected; when its remote end point is an IP end point,
		/// ServerName and ServerPort are filled from it.
		/// </summary>
		protected SshSession(ISocket socket)
		{
			if (socket == null)
				throw new ArgumentNullException("socket");
			this.socket = socket;
			IPEndPoint remote = socket.RemoteEndPoint as IPEndPoint;
			if (remote != null)
			{
				ServerName = remote.Address.ToString();
				ServerPort = remote.Port;
			}
		}

		#region properties

		public Encoding Encoding
		{
			get { return this.encoding; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				this.encoding = value;
			}
		}

		/// <summary>
		/// How long to wait for the server, in milliseconds; 0 or less waits forever.
		/// </summary>
		public int Timeout
		{
			get { return this.timeout; }
			// No range check: WaitForData treats 0 or a negative value as waiting forever.
			set { this.timeout = value; }
		}

		public SshOptions Options
		{
			get { return this.options; }
			set { this.options = value; }
		}

		public SshParameters Parameters
		{
			get { return this.parameters; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				this.parameters = value;
			}
		}

		public string ServerIdentification
		{
			get { return this.serverIdentification; }
		}

		public SshFingerprint Fingerprint
		{
			get { return this.serverKey == null ? null : this.serverKey.Fingerprint; }
		}

		public SshPublicKey ServerKey
		{
			get { return this.serverKey; }
		}

		/// <summary>
		/// The negotiated algorithms, for the log.
		/// </summary>
		public string Cipher
		{
			get { return this.cipher; }
		}

		public ISocket Socket
		{
			get { return this.socket; }
		}

		public EndPoint LocalEndPoint
		{
			get { return this.socket.LocalEndPoint; }
		}

		public EndPoint RemoteEndPoint
		{
			get { return this.socket.RemoteEndPoint; }
		}

		public override bool IsConnected
		{
			// True only once Negotiate has set the session id, and only until Close runs or the
			// socket drops.
			get { return !this.closed && this.sessionId != null && this.socket.Connected; }
		}

		public override bool IsAuthenticated
		{
			get { return this.authenticated; }
		}

		/// <summary>
		/// Whether packets can still be read and written.
		/// </summary>
		public bool CanProcessPackets
		{
			// Already true before negotiation; it turns false only when Close has run.
			get { return !this.closed; }
		}

		protected bool HasFingerprintEventHandler
		{
			get { return FingerprintCheck != null; }
		}

		protected bool HasAuthenticationRequestEventHandler
		{
			get { return AuthenticationRequest != null; }
		}

		#endregion

		#region events

		protected virtual void OnBannerReceived(SshMessageEventArgs e)
		{
			// The handler is copied to a local first, so an unsubscribe on another thread between
			// the check and the call cannot leave a null delegate to invoke.
			SshMessageEventHandler handler = BannerReceived;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises FingerprintCheck; without a handler the key is accepted.
		/// </summary>
		protected virtual void OnFingerprintCheck(SshFingerprintEventArgs e)
		{
			SshFingerprintEventHandler handler = FingerprintCheck;
			if (handler != null)
				handler(this, e);
			else
				e.Accept = true;
		}

		/// <summary>
		/// Raises AuthenticationRequest; without a handler the request is ignored.
		/// </summary>
		protected virtual void OnAuthenticationRequest(SshAuthenticationRequestEventArgs e)
		{
			SshAuthenticationRequestEventHandler handler = AuthenticationRequest;
			if (handler != null)
				handler(this, e);
			else
				e.Ignore();
		}

		#endregion

		#region logging

		internal void JL(LogLevel level, string format, params object[] args)
		{
			ILogWriter writer = LogWriter;
			// Nothing is formatted when no writer is set or the writer's level is above this
			// message's.
			if (writer == null || writer.Level > level)
				return;
			// Format is applied only when arguments are given, so a text with braces can be logged
			// alone, as Fail does with its messages.
			string message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
			writer.Write(level, GetType(), InstanceId, "SSH", message);
		}

		#endregion

		#region negotiation

		/// <summary>
		/// Exchanges the versions, runs the key exchange and checks the server's key.
		/// </summary>
		public void Negotiate()
		{
			// Negotiation runs once per session; the session id marks it as done.
			if (this.sessionId != null)
				throw new InvalidOperationException("The session has already been negotiated.");

			byte[] clientVersion = Encoding.ASCII.GetBytes(ClientIdentification);
			// The identification plus CR LF: 24 characters give a 26-byte line.
			byte[] line = new byte[clientVersion.Length + 2];
			clientVersion.CopyTo(line, 0);
			line[line.Length - 2] = 13;
			line[line.Length - 1] = 10;

			// With WaitForServerWelcomeMessage the client sends its line only after the server's
			// identification has arrived; otherwise it sends first.
			bool waitForServer = (this.options & SshOptions.WaitForServerWelcomeMessage) != 0;
			if (!waitForServer)
				SendRaw(line, line.Length);

			// lines before the identification are allowed (RFC 4253 section 4.2)
			string server;
			// Counting lines makes a server that never sends an SSH- line fail after 1000 lines
			// instead of being read forever.
			int lines = 0;
			do
			{
				if (++lines > 1000)
					throw new SshException(SshDisconnectReason.ProtocolError, "The server did not send its identification.");
				server = ReadLine();
				if (!server.StartsWith("SSH-", StringComparison.Ordinal))
					JL(LogLevel.Debug, "Server: {0}", server);
			}
			while (!server.StartsWith("SSH-", StringComparison.Ordinal));

			if (waitForServer)
				SendRaw(line, line.Length);

			this.serverIdentification = server;
			JL(LogLevel.Info, "Server identification: {0}", server);
			// A server announcing 1.99 also speaks 2.0, so both prefixes are accepted.
			if (!server.StartsWith("SSH-2.0-", StringComparison.Ordinal) && !server.StartsWith("SSH-1.99-", StringComparison.Ordinal))
				throw new SshException(SshDisconnectReason.ProtocolVersionNotSupported, "Unsupported server protocol version: " + server);

			// Null means the client starts this key exchange rather than answering a server
			// KEXINIT.
			KeyExchange(null);
		}

		private string ReadLine()
		{
			// Bytes are taken one at a time from the shared input buffer, so whatever follows the
			// line, such as the start of the first binary packet, stays there for ReceivePacket.
			List<byte> bytes = new List<byte>();
			while (true)
			{
				byte b = ReadByte();
				if (b == 10)
					break;
				// The check runs before each byte is added, so a line may hold at most 8193 bytes
				// before its LF.
				if (bytes.Count > 8192)
					throw new SshException(SshDisconnectReason.ProtocolError, "The server sent an overlong identification line.");
				bytes.Add(b);
			}
			// A trailing CR is dropped, so lines ending in CR LF or in a bare LF read alike.
			if (bytes.Count > 0 && bytes[bytes.Count - 1] == 13)
				bytes.RemoveAt(bytes.Count - 1);
			return Encoding.ASCII.GetString(bytes.ToArray());
		}

		/// <summary>
		/// Runs one key exchange (RFC 4253 sections 7 and 8); serverInit holds the server's
		/// KEXINIT when the server started it.
		/// </summary>
		private void KeyExchange(byte[] serverInit)
		{
			// From here until the end of this method, ReceiveMessage returns a KEXINIT to the
			// caller instead of handling it itself.
			this.inKeyExchange = true;

			KexInitMessage client = new KexInitMessage(this.parameters, this.serverIdentification);
			// The client's KEXINIT bytes are kept because they enter the exchange hash exactly as
			// they were sent.
			byte[] clientInit = client.ToArray(this.encoding);
			QY(client, true);

			// When the server started the exchange, ReceiveMessage has already read its KEXINIT;
			// otherwise ZY is called for it after the client's was sent.
			if (serverInit == null)
				serverInit = ZY(NGB.A);
			KexInitMessage server = new KexInitMessage(serverInit, 0, serverInit.Length, this.encoding);

			SshKeyExchangeAlgorithm keyExchangeAlgorithm;
			SshHostKeyAlgorithm hostKeyAlgorithm;
			IHashTransform hash;
			SshKeyExchange exchange = client.DD(server, out keyExchangeAlgorithm, out hostKeyAlgorithm, out hash);
			// Fail sends DISCONNECT with the given reason and closes the session before the
			// exception is thrown, so a failed negotiation also ends the connection.
			if (exchange == null)
				throw Fail(SshDisconnectReason.KeyExchangeFailed, "The server supports none of the requested key exchange or host key algorithms.");

			SshCipherInfo cipherOut = client.ED(server);
			SshCipherInfo cipherIn = client.FD(server);
			if (cipherOut == null || cipherIn == null)
				throw Fail(SshDisconnectReason.KeyExchangeFailed, "The server supports none of the requested encryption algorithms.");

			SshMacInfo macOut = client.GD(server);
			SshMacInfo macIn = client.HD(server);
			if (macOut == null || macIn == null)
				throw Fail(SshDisconnectReason.KeyExchangeFailed, "The server supports none of the requested MAC algorithms.");

			string compressionOut = client.JD(server);
			string compressionIn = client.KD(server);

			// a guessed first packet that does not fit the negotiated method is dropped
			if (server.AD && !client.BD(server))
				ZY(NGB.A);

			byte[] sharedSecret;
			byte[] exchangeHash;
			SshPublicKey key;
			// The session is passed in so the exchange can send and read its own messages; it
			// returns the shared secret K, the exchange hash H and the server's host key.
			exchange.Exchange(this, Encoding.ASCII.GetBytes(ClientIdentification), Encoding.ASCII.GetBytes(this.serverIdentification), clientInit, serverInit, out sharedSecret, out exchangeHash, out key);

			// The fingerprint is checked and the session id fixed only on the first exchange; a
			// re-exchange keeps both and renews only the keys.
			if (this.sessionId == null)
			{
				SshFingerprintEventArgs e = new SshFingerprintEventArgs(key);
				OnFingerprintCheck(e);
				if (!e.Accept)
					throw Fail(SshDisconnectReason.HostKeyNotVerifiable, "The server's fingerprint was rejected.");
				// H of the first exchange stays the session id for the whole connection, including
				// the key derivation of every later re-exchange.
				this.sessionId = exchangeHash;
				this.serverKey = key;
			}

			this.cipher = string.Format(CultureInfo.InvariantCulture, "SSH 2.0, {0}, {1}, {2}/{3}, {4}/{5}", keyExchangeAlgorithm, hostKeyAlgorithm, cipherOut.M, cipherIn.M, macOut.Id, macIn.Id);
			JL(LogLevel.Debug, "Negotiated: {0}.", this.cipher);

			// keys (RFC 4253 section 7.2)
			macOut.Key = DeriveKey(hash, sharedSecret, exchangeHash, 'E', macOut.KeySize);
			// The letters follow RFC 4253 section 7.2: A and B give the IVs, C and D the
			// encryption keys, E and F the integrity keys, client to server first in each pair.
			macIn.Key = DeriveKey(hash, sharedSecret, exchangeHash, 'F', macIn.KeySize);
			byte[] keyOut = DeriveKey(hash, sharedSecret, exchangeHash, 'C', cipherOut.KeySize);
			byte[] ivOut = DeriveKey(hash, sharedSecret, exchangeHash, 'A', cipherOut.IVSize);
			byte[] keyIn = DeriveKey(hash, sharedSecret, exchangeHash, 'D', cipherIn.KeySize);
			byte[] ivIn = DeriveKey(hash, sharedSecret, exchangeHash, 'B', cipherIn.IVSize);
			this.delayedCompression = compressionOut == "zlib@openssh.com" || compressionIn == "zlib@openssh.com";

			// the new codecs continue the sequence numbers, so each is made after NEWKEYS passed
			QY(new NewKeysMessage(), true);
			PacketCodec newEncoder = new PacketEncoder(this.encoder, macOut.CreateTransform(), cipherOut.CreateTransform(keyOut, ivOut), compressionOut != null);
			if (compressionOut == "zlib" || (compressionOut != null && this.authenticated))
				newEncoder.EnableCompression();
			// The old encoder is closed once the new one has taken over from it.
			this.encoder.Close();
			this.encoder = newEncoder;

			// The server's NEWKEYS arrives under the old keys, so the decoder is replaced only
			// after that message has been read.
			byte[] newKeys = ZY(NGB.A);
			new NewKeysMessage(newKeys, 0, newKeys.Length, this.encoding);
			PacketCodec newDecoder = new PacketDecoder(this.decoder, macIn.CreateTransform(), cipherIn.CreateTransform(keyIn, ivIn), compressionIn != null);
			if (compressionIn == "zlib" || (compressionIn != null && this.authenticated))
				newDecoder.EnableCompression();
			this.decoder.Close();
			this.decoder = newDecoder;

			this.inKeyExchange = false;
		}

		/// <summary>
		/// HASH(K || H || letter || session_id), extended by HASH(K || H || K1 || ...) to length.
		/// </summary>
		private byte[] DeriveKey(IHashTransform hash, byte[] sharedSecret, byte[] exchangeHash, char letter, int length)
		{
			// When no session id is set yet, H itself takes its place.
			byte[] sessionId = this.sessionId ?? exchangeHash;
			// The 4-byte big-endian length of sharedSecret is hashed in front of it, as for an SSH
			// string.
			byte[] prefix = new byte[4];
			prefix[0] = (byte)(sharedSecret.Length >> 24);
			prefix[1] = (byte)(sharedSecret.Length >> 16);
			prefix[2] = (byte)(sharedSecret.Length >> 8);
			prefix[3] = (byte)sharedSecret.Length;

			List<byte> key = new List<byte>();
			// Example: a 32-byte key with SHA-1 takes two rounds; the first gives 20 bytes, the
			// second hashes K, H and those 20 bytes and adds 20 more, and the 40 bytes are cut to
			// 32.
			while (key.Count < length)
			{
				hash.Reset();
				hash.Process(prefix, 0, 4);
				hash.Process(sharedSecret, 0, sharedSecret.Length);
				hash.Process(exchangeHash, 0, exchangeHash.Length);
				// Only the first round includes the letter and the session id; each later round
				// hashes all key bytes made so far instead.
				if (key.Count == 0)
				{
					hash.Process(new byte[] { (byte)letter }, 0, 1);
					hash.Process(sessionId, 0, sessionId.Length);
				}
				else
				{
					byte[] sofar = key.ToArray();
					hash.Process(sofar, 0, sofar.Length);
				}
				key.AddRange(hash.GetHash());
			}
			// The same hash object serves all six DeriveKey calls of an exchange, so it is reset
			// before it is handed back.
			hash.Reset();
			return key.GetRange(0, length).ToArray();
		}

		/// <summary>
		/// Tells the server why the connection ends, closes it and returns the exception to throw.
		/// </summary>
		private SshException Fail(SshDisconnectReason reason, string message)
		{
			JL(LogLevel.Error, message);
			try
			{
				// Sending DISCONNECT is best effort: any exception from it is dropped, so the
				// caller gets the exception built from the original reason.
				if (!this.closed)
					QY(new DisconnectMessage((uint)reason, message), true);
			}
			catch (Exception)
			{
			}
			Close();
			// The exception is returned, not thrown, so callers write "throw Fail(...)" and the
			// compiler sees that the path ends.
			return new SshException(reason, message);
		}

		#endregion

		#region packets

		/// <summary>
		/// Sends one message; without flush it may wait in the output buffer until the next
		/// flushed message or read.
		/// </summary>
		internal void QY(SshMessageBase message, bool flush)
		{
			// Encoding and queuing a message happen under the lock, so packets from different
			// threads are encoded whole and queued in the order they were encoded.
			lock (this.syncRoot)
			{
				byte[] payload = message.ToArray(this.encoding);
				// Room above the payload for what the encoder adds around it; a 1000-byte payload
				// asks for 1000 + 125 + 256 = 1381 bytes.
				int size = payload.Length + payload.Length / 8 + 256;
				if (this.outPacket.Length < size)
					this.outPacket = new byte[size];
				int length = this.encoder.EncodePacket(payload, payload.Length, this.outPacket);
				this.pending.Write(this.outPacket, 0, length);
				// Unflushed packets are still sent once 64 KiB have gathered, so pending does not
				// grow without bound.
				if (flush || this.pending.Length >= 65536)
					Flush();
			}
		}

		private void Flush()
		{
			lock (this.syncRoot)
			{
				if (this.pending.Length == 0)
					return;
				int length = (int)this.pending.Length;
				// SetLength(0) shrinks the logical length but keeps the underlying buffer, so
				// GetBuffer still holds the bytes being sent, and the lock keeps QY from writing
				// over them meanwhile.
				this.pending.SetLength(0);
				SendRaw(this.pending.GetBuffer(), length);
			}
		}

		/// <summary>
		/// The lock that sending and processing a packet hold.
		/// </summary>
		internal object SyncRoot
		{
			get { return this.syncRoot; }
		}

		/// <summary>
		/// Returns the next key-exchange payload.
		/// </summary>
		internal byte[] ZY(NGB kind)
		{
			int length;
			// ReceiveMessage reuses its buffer on the next call, so the payload is copied into an
			// array of exactly length bytes that the key exchange can keep.
			byte[] payload = ReceiveMessage(out length);
			byte[] result = new byte[length];
			Array.Copy(payload, result, length);
			return result;
		}

		private void SendRaw(byte[] data, int length)
		{
			// Nothing is sent once Close has run; the caller gets a ConnectionClosed exception
			// instead.
			if (this.closed)
				throw new SshException("The connection is closed.", null, SshExceptionStatus.ConnectionClosed);
			int offset = 0;
			// Send may take fewer bytes than offered, so the loop repeats until all length bytes
			// are out.
			while (offset < length)
				offset += this.socket.Send(data, offset, length - offset, SocketFlags.None);
		}

		private byte ReadByte()
		{
			if (this.inPosition == this.inLength)
				Fill();
			return this.inBuffer[this.inPosition++];
		}

		private void Read(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				if (this.inPosition == this.inLength)
					Fill();
				// Copies what is buffered, up to what is still wanted; a read larger than the
				// buffered part refills and continues.
				int n = Math.Min(count, this.inLength - this.inPosition);
				Array.Copy(this.inBuffer, this.inPosition, buffer, offset, n);
				this.inPosition += n;
				offset += n;
				count -= n;
			}
		}

		private void Fill()
		{
			if (this.closed)
				throw new SshException("The connection is closed.", null, SshExceptionStatus.ConnectionClosed);
			// Pending packets go out before the wait, so the server has any request whose answer
			// is about to be read.
			Flush();
			if (!WaitForData(this.timeout))
				throw new SshException("The server did not respond within the timeout.", null, SshExceptionStatus.Timeout);
			// Up to 64 KiB are received at once; bytes past the current packet stay buffered for
			// the next read.
			int n = this.socket.Receive(this.inBuffer, 0, this.inBuffer.Length, SocketFlags.None);
			// Receiving zero bytes means the server closed its end, so the session is closed too.
			if (n <= 0)
			{
				Close();
				throw new SshException("The connection was closed by the server.", null, SshExceptionStatus.ConnectionClosed);
			}
			this.inPosition = 0;
			this.inLength = n;
		}

		/// <summary>
		/// Waits up to milliseconds (0 or less: forever) until received data can be read.
		/// </summary>
		internal bool WaitForData(int milliseconds)
		{
			// Bytes already buffered count as readable without asking the socket.
			if (this.inPosition < this.inLength)
				return true;
			Flush();
			// Poll with -1 waits with no limit.
			if (milliseconds <= 0)
				return this.socket.Poll(-1, SocketSelectMode.SelectRead);
			while (milliseconds > 0)
			{
				// Poll takes microseconds as an int, so each step is at most 1,000,000 ms (10^9
				// microseconds); for example 2,500,000 ms polls in steps of 1,000,000, 1,000,000
				// and 500,000.
				int step = Math.Min(milliseconds, 1000000);
				if (this.socket.Poll(step * 1000, SocketSelectMode.SelectRead))
					return true;
				milliseconds -= step;
			}
			return false;
		}

		/// <summary>
		/// Whether received data is waiting to be processed.
		/// </summary>
		internal bool HasData
		{
			// The socket is asked only while the session is open.
			get { return this.inPosition < this.inLength || (!this.closed && this.socket.Available > 0); }
		}

		private byte[] ReceivePacket(out int length)
		{
			// Only the first block is read and decrypted at first, because the packet length it
			// holds decides how much more to read.
			int blockSize = this.decoder.BlockSize;
			Read(this.inPacket, 0, blockSize);
			this.decoder.DecryptFirstBlock(this.inPacket);
			int total = this.decoder.ReadPacketLength(this.inPacket);
			// A length below one block or above MaxPacketLength ends the connection as a protocol
			// error.
			if (total > MaxPacketLength || total < blockSize)
				throw Fail(SshDisconnectReason.ProtocolError, "Received invalid packet.");
			if (this.inPacket.Length < total)
			{
				// The larger array gets 1024 spare bytes; only the first block is copied over,
				// since that is all that has been read so far.
				byte[] bigger = new byte[total + 1024];
				Array.Copy(this.inPacket, bigger, blockSize);
				this.inPacket = bigger;
			}
			Read(this.inPacket, blockSize, total - blockSize);
			byte[] payload;
			length = this.decoder.DecodePacket(this.inPacket, out payload);
			// A packet with no payload byte has no message type, so it is refused.
			if (length < 1)
				throw Fail(SshDisconnectReason.ProtocolError, "Received empty packet.");
			return payload;
		}

		/// <summary>
		/// Returns the next message that is not for the transport layer, handling those on the
		/// way. The returned buffer is reused by the next call.
		/// </summary>
		private byte[] ReceiveMessage(out int length)
		{
			while (true)
			{
				byte[] payload = ReceivePacket(out length);
				SshDataReader reader = new SshDataReader(payload, 0, length, this.encoding);
				switch ((SshMessageType)reader.Q())
				{
					// IGNORE messages are dropped without a trace.
					case SshMessageType.Ignore:
						continue;

					// The debug text is logged at Debug level, and reading goes on.
					case SshMessageType.Debug:
						reader.R();
						JL(LogLevel.Debug, "Server debug message: {0}", reader.Z());
						continue;

					case SshMessageType.Unimplemented:
						JL(LogLevel.Debug, "Server did not implement packet {0}.", reader.T());
						continue;

					// The server's reason and description end the session, and the exception marks
					// the disconnect as coming from the server.
					case SshMessageType.Disconnect:
						DisconnectMessage disconnect = new DisconnectMessage(payload, 0, length, this.encoding);
						JL(LogLevel.Info, "Server disconnected: {0}", disconnect.Description);
						Close();
						throw new SshException(disconnect.Reason, true, "The server closed the connection: " + disconnect.Description, null);

					case SshMessageType.KexInit:
						// Within KeyExchange the KEXINIT belongs to it; otherwise the server is
						// starting a re-exchange, which runs here before the message the caller
						// waits for is returned.
						if (this.inKeyExchange)
							return payload;
						JL(LogLevel.Debug, "Server started a key re-exchange.");
						// The payload is copied because the re-exchange reads further packets into
						// the same buffer.
						byte[] serverInit = new byte[length];
						Array.Copy(payload, serverInit, length);
						KeyExchange(serverInit);
						continue;

					case SshMessageType.GlobalRequest:
						string name = reader.Z();
						JL(LogLevel.Debug, "Server global request {0}.", name);
						// No global request is accepted: REQUEST_FAILURE goes back only when the
						// field after the name is true, otherwise the request is just dropped.
						if (reader.R())
							QY(new SshMessage(SshMessageType.RequestFailure), true);
						continue;

					case SshMessageType.UserAuthBanner:
						// A banner is passed to BannerReceived and reading continues, so a banner
						// can come at any point of the login.
						OnBannerReceived(new SshMessageEventArgs(reader.Z()));
						continue;

					default:
						// Every other message goes to the caller, which decides what to do with
						// it.
						return payload;
				}
			}
		}

		/// <summary>
		/// Reads one message of the connection protocol and hands it to its channel.
		/// </summary>
		internal void ProcessPacket()
		{
			// Receiving and dispatching one message run under syncRoot, so a send from another
			// thread waits until the whole message has been handled.
			lock (this.syncRoot)
				ProcessPacketLocked();
		}

		private void ProcessPacketLocked()
		{
			int length;
			byte[] payload = ReceiveMessage(out length);
			SshDataReader reader = new SshDataReader(payload, 0, length, this.encoding);
			SshMessageType type = (SshMessageType)reader.Q();
			// Types 91 to 100 all start with the recipient channel id; CHANNEL_OPEN (90) is
			// excluded because a server-opened channel has no local id yet.
			if (type >= SshMessageType.ChannelOpenConfirmation && type <= SshMessageType.ChannelFailure)
			{
				uint id = reader.T();
				SshChannel channel;
				// A message for a channel not in the dictionary ends the connection.
				if (!this.channels.TryGetValue(id, out channel))
					throw Fail(SshDisconnectReason.ProtocolError, "Received a message for an unknown channel.");
				channel.Handle(type, reader);
				return;
			}

			switch (type)
			{
				case SshMessageType.ChannelOpen:
					reader.Z();
					// Channels opened by the server are refused with reason 1, administratively
					// prohibited, naming the server's own channel id as the recipient.
					QY(new SshMessage(SshMessageType.ChannelOpenFailure, reader.T(), 1u, "Not supported.", ""), true);
					return;
				// Replies to global requests are read and ignored.
				case SshMessageType.RequestSuccess:
				case SshMessageType.RequestFailure:
					return;
				default:
					JL(LogLevel.Debug, "Unexpected packet {0}.", (int)type);
					// Any other message is answered with UNIMPLEMENTED, quoting the decoder's
					// current sequence number.
					QY(new UnimplementedMessage(this.decoder.SequenceNumber), true);
					return;
			}
		}

		/// <summary>
		/// Processes what the server has sent; with wait, blocks for at least one message.
		/// </summary>
		internal void ProcessIncoming(bool wait)
		{
			// With wait the first message is read even if it means blocking; after that, messages
			// are processed only while data is already buffered or waiting on the socket.
			if (wait)
				ProcessPacket();
			while (!this.closed && HasData)
				ProcessPacket();
		}

		#endregion

		#region authentication

		/// <summary>
		/// Logs in: a "none" probe, then public key, keyboard-interactive and password, as the
		/// server and Parameters.AuthenticationMethods allow.
		/// </summary>
		public void Authenticate(string userName, string password, SshPrivateKey privateKey)
		{
			StartAuthentication(userName);
			// The "none" probe runs only when no method list is known yet; if the server accepts
			// it, the login ends there.
			if (this.authMethods == null && TryMethod(userName, "none"))
				return;

			SshAuthenticationMethod allowed = this.parameters.AuthenticationMethods;
			bool passwordFirst = (this.options & SshOptions.TryPasswordFirst) != 0;

			// Public key is tried only when a key was given, Parameters allows it and the server's
			// latest failure list names it.
			if (privateKey != null && (allowed & SshAuthenticationMethod.PublicKey) != 0 && Offered("publickey"))
			{
				byte[] publicKey = privateKey.GetPublicKey();
				// The request as it is sent, without the signature, is what the key signs.
				byte[] request = new SshMessage(SshMessageType.UserAuthRequest, userName, "ssh-connection", "publickey", true, privateKey.KeyAlgorithmId, publicKey).ToArray(this.encoding);
				byte[] signature = privateKey.CreateSignature(SessionSigned(request));
				if (TryMethod(userName, "publickey", true, privateKey.KeyAlgorithmId, publicKey, signature))
					return;
			}

			for (int round = 0; round < 2; round++)
			{
				// Example: without TryPasswordFirst, round 0 gives (true == false) = false, so
				// keyboard-interactive comes first and password second; with the option the order
				// turns around.
				bool passwordTurn = (round == 0) == passwordFirst;
				if (passwordTurn)
				{
					// The false field marks a plain password login rather than a password change.
					if (password != null && (allowed & SshAuthenticationMethod.Password) != 0 && Offered("password") && TryMethod(userName, "password", false, password))
						return;
				}
				else
				{
					if ((allowed & SshAuthenticationMethod.KeyboardInteractive) != 0 && Offered("keyboard-interactive") && TryKeyboardInteractive(userName, password))
						return;
				}
			}

			// With no method list from the server, the message shows an empty list.
			throw new SshException(SshDisconnectReason.NoMoreAuthMethodsAvailable, "Authentication failed: permission denied (" + string.Join(",", this.authMethods ?? new string[0]) + ").");
		}

		/// <summary>
		/// Logs in with "gssapi-with-mic" (RFC 4462), offering the credentials' mechanisms. With
		/// the mechanism the server chooses, an SSPI security context for "host/" + TargetName is
		/// made from the logged-on user's credentials, its tokens are exchanged with the server,
		/// and a signature (MIC) over the session proves the login.
		/// </summary>
		public void Authenticate(SshGssApiCredentials credentials)
		{
			if (credentials == null)
				throw new ArgumentNullException("credentials");
			StartAuthentication(credentials.UserName);

			List<object> fields = new List<object>();
			// Kerberos is offered before NTLM when the credentials allow both.
			foreach (SshGssApiMechanisms mechanism in new SshGssApiMechanisms[] { SshGssApiMechanisms.KerberosV5, SshGssApiMechanisms.Ntlm })
				if ((credentials.Mechanisms & mechanism) != 0)
					fields.Add(mechanism == SshGssApiMechanisms.KerberosV5 ? KerberosOid : NtlmOid);
			// The count comes first: with both mechanisms the fields are 2, the Kerberos OID, the
			// NTLM OID.
			fields.Insert(0, (uint)fields.Count);
			// TryMethod returns false on the server's GSSAPI response and keeps the chosen OID in
			// lastGssApiOid; a plain failure leaves it null, and the login fails below.
			if (TryMethod(credentials.UserName, "gssapi-with-mic", fields.ToArray()))
				return;
			if (this.lastGssApiOid != null)
			{
				try
				{
					if (TryGssApiContext(credentials))
						return;
				}
				catch (SspiException ex)
				{
					// SSPI errors are turned into an SshException that keeps the SSPI error as its
					// inner exception.
					throw new SshException(SshDisconnectReason.NoMoreAuthMethodsAvailable, "GSSAPI authentication failed: " + ex.Message, ex);
				}
			}
			throw new SshException(SshDisconnectReason.NoMoreAuthMethodsAvailable, "Authentication failed: permission denied (" + string.Join(",", this.authMethods ?? new string[0]) + ").");
		}

		/// <summary>
		/// The token exchange of RFC 4462 section 3.4 for the mechanism in lastGssApiOid, then the
		/// MIC (section 3.5), or EXCHANGE_COMPLETE where the context has no integrity.
		/// </summary>
		private bool TryGssApiContext(SshGssApiCredentials credentials)
		{
			string package;
			// The server must choose one of the two offered OIDs; any other ends the connection.
			if (BinaryHelper.AreEqual(this.lastGssApiOid, KerberosOid))
				package = "Kerberos";
			else if (BinaryHelper.AreEqual(this.lastGssApiOid, NtlmOid))
				package = "NTLM";
			else
				throw Fail(SshDisconnectReason.ProtocolError, "The server chose a GSSAPI mechanism that was not offered.");
			JL(LogLevel.Debug, "Server chose the {0} mechanism.", package);

			// The null argument makes SSPI use the credentials of the logged-on user.
			using (CredHandle credential = SspiAuthentication.AcquireCredentials(package, CredentialUse.Outbound, null))
			using (CtxtHandle context = new CtxtHandle())
			{
				SshDataReader reader;
				SshMessageType type;
				byte[] input = null;
				SspiRequirements granted;
				while (true)
				{
					byte[] output;
					// Each call takes the server's last token, none on the first call; mutual
					// authentication and integrity are requested, and granted tells which the
					// context really has.
					bool complete = SspiAuthentication.InitializeContext(credential, context, package, "host/" + credentials.TargetName, SspiRequirements.MutualAuthentication | SspiRequirements.Integrity, input, out output, out granted);
					// An empty output token is not sent.
					if (output != null && output.Length > 0)
						QY(new SshMessage(SshMessageType.UserAuthGssApiToken, output), true);
					if (complete)
						break;

					// the server's next token; an error token goes to the context, which reports the failure
					type = ReceiveGssApiMessage(out reader);
					// Any other message ends the exchange: AuthResult returns true for success,
					// false for failure, and ends the connection on anything else.
					if (type != SshMessageType.UserAuthGssApiToken && type != SshMessageType.UserAuthGssApiErrorToken)
						return AuthResult(type, reader);
					input = reader.V();
				}

				// With integrity granted the client proves the login with a MIC; without it, it
				// sends EXCHANGE_COMPLETE instead.
				if ((granted & SspiRequirements.Integrity) != 0)
				{
					// The MIC covers a USERAUTH_REQUEST built from the user, service and method
					// with no further fields, behind the session id.
					byte[] request = new SshMessage(SshMessageType.UserAuthRequest, credentials.UserName, "ssh-connection", "gssapi-with-mic").ToArray(this.encoding);
					QY(new SshMessage(SshMessageType.UserAuthGssApiMic, SspiAuthentication.MakeSignature(context, SessionSigned(request))), true);
				}
				else
				{
					QY(new SshMessage(SshMessageType.UserAuthGssApiExchangeComplete), true);
				}
				// The server answers the MIC or EXCHANGE_COMPLETE with SUCCESS or FAILURE,
				// possibly after GSSAPI error messages that are logged on the way.
				type = ReceiveGssApiMessage(out reader);
				return AuthResult(type, reader);
			}
		}

		/// <summary>
		/// Reads the next authentication message, logging the GSSAPI ERROR messages on the way.
		/// </summary>
		private SshMessageType ReceiveGssApiMessage(out SshDataReader reader)
		{
			while (true)
			{
				int length;
				byte[] payload = ReceiveMessage(out length);
				reader = new SshDataReader(payload, 0, length, this.encoding);
				SshMessageType type = (SshMessageType)reader.Q();
				// GSSAPI ERROR messages are logged and skipped, so the caller sees only the
				// message after them.
				if (type != SshMessageType.UserAuthGssApiError)
					return type;
				uint major = reader.T();
				uint minor = reader.T();
				JL(LogLevel.Info, "Server GSSAPI error (major {0}, minor {1}): {2}", major, minor, reader.Z());
			}
		}

		/// <summary>
		/// The session id as a string, then the request: the data a public key signature or a
		/// GSSAPI MIC covers (RFC 4252 section 7, RFC 4462 section 3.5).
		/// </summary>
		private byte[] SessionSigned(byte[] request)
		{
			// Example: a 20-byte session id and a 100-byte request give 4 + 20 + 100 = 124 bytes,
			// starting 00 00 00 14.
			byte[] signed = new byte[4 + this.sessionId.Length + request.Length];
			signed[0] = (byte)(this.sessionId.Length >> 24);
			signed[1] = (byte)(this.sessionId.Length >> 16);
			signed[2] = (byte)(this.sessionId.Length >> 8);
			signed[3] = (byte)this.sessionId.Length;
			this.sessionId.CopyTo(signed, 4);
			request.CopyTo(signed, 4 + this.sessionId.Length);
			return signed;
		}

		// DER-encoded OIDs 1.2.840.113554.1.2.2 and 1.3.6.1.4.1.311.2.2.10
		private static readonly byte[] KerberosOid = { 6, 9, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x12, 1, 2, 2 };
		private static readonly byte[] NtlmOid = { 6, 10, 0x2B, 6, 1, 4, 1, 0x82, 0x37, 2, 2, 10 };

		private void StartAuthentication(string userName)
		{
			if (userName == null)
				throw new ArgumentNullException("userName");
			// Authentication needs the session id, so Negotiate must have run first.
			if (this.sessionId == null)
				throw new InvalidOperationException("The session has not been negotiated.");
			if (this.authenticated)
				throw new InvalidOperationException("Already authenticated.");

			// The ssh-userauth service is requested once per connection; later attempts skip
			// straight to USERAUTH_REQUEST.
			if (!this.serviceAccepted)
			{
				QY(new ServiceRequestMessage("ssh-userauth"), true);
				int length;
				byte[] payload = ReceiveMessage(out length);
				new ServiceAcceptMessage(payload, 0, length, this.encoding);
				this.serviceAccepted = true;
			}

			// UserName is set only once the service has been accepted.
			UserName = userName;
		}

		private bool Offered(string method)
		{
			// Without a method list from the server no method counts as offered.
			return this.authMethods != null && Array.IndexOf(this.authMethods, method) >= 0;
		}

		/// <summary>
		/// Sends one USERAUTH_REQUEST and reads the outcome.
		/// </summary>
		private bool TryMethod(string userName, string method, params object[] fields)
		{
			// Every request starts with the user, the service and the method; the fields given
			// follow them.
			object[] all = new object[fields.Length + 3];
			all[0] = userName;
			all[1] = "ssh-connection";
			all[2] = method;
			fields.CopyTo(all, 3);
			QY(new SshMessage(SshMessageType.UserAuthRequest, all), true);
			JL(LogLevel.Debug, "Trying {0} authentication.", method);

			int length;
			byte[] payload = ReceiveMessage(out length);
			SshDataReader reader = new SshDataReader(payload, 0, length, this.encoding);
			SshMessageType type = (SshMessageType)reader.Q();
			// Type 60 means a password change request only when a password was sent; the server's
			// message is passed on in the exception.
			if (type == SshMessageType.UserAuthPasswordChangeRequest && method == "password")
				throw new SshException("The server requires a password change: " + reader.Z(), null, SshExceptionStatus.PasswordChangeRequired);
			// Cleared on every reply, so a value left from an earlier request cannot be mistaken
			// for this one's.
			this.lastGssApiOid = null;
			if (type == SshMessageType.UserAuthGssApiResponse && method == "gssapi-with-mic")
			{
				this.lastGssApiOid = reader.V();
				return false;
			}
			return AuthResult(type, reader);
		}

		private bool AuthResult(SshMessageType type, SshDataReader reader)
		{
			switch (type)
			{
				case SshMessageType.UserAuthSuccess:
					this.authenticated = true;
					JL(LogLevel.Info, "Authentication successful.");
					if (this.delayedCompression)
					{
						this.encoder.EnableCompression();
						this.decoder.EnableCompression();
					}
					return true;
				case SshMessageType.UserAuthFailure:
					// A failure keeps the server's new method list for Offered and the final error
					// message.
					this.authMethods = reader.AB();
					return false;
				default:
					// Any other message ends the connection as a protocol error.
					throw Fail(SshDisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", (int)type));
			}
		}

		/// <summary>
		/// Keyboard-interactive (RFC 4256): each INFO_REQUEST is raised as AuthenticationRequest;
		/// when that is ignored, the secret prompts get the password.
		/// </summary>
		private bool TryKeyboardInteractive(string userName, string password)
		{
			// The two empty fields are the language tag and the submethods.
			QY(new SshMessage(SshMessageType.UserAuthRequest, userName, "ssh-connection", "keyboard-interactive", "", ""), true);
			JL(LogLevel.Debug, "Trying keyboard-interactive authentication.");
			while (true)
			{
				int length;
				byte[] payload = ReceiveMessage(out length);
				SshDataReader reader = new SshDataReader(payload, 0, length, this.encoding);
				SshMessageType type = (SshMessageType)reader.Q();
				if (type != SshMessageType.UserAuthInfoRequest)
					return AuthResult(type, reader);

				string name = reader.Z();
				string instruction = reader.Z();
				// The field after the instruction is read and ignored.
				reader.Z();
				uint count = reader.T();
				// More than 256 prompts is treated as an invalid packet, which keeps the arrays
				// below small.
				if (count > 256)
					throw Fail(SshDisconnectReason.ProtocolError, "Received invalid packet.");
				string[] prompts = new string[count];
				bool[] echo = new bool[count];
				for (int i = 0; i < count; i++)
				{
					prompts[i] = reader.Z();
					echo[i] = reader.R();
				}

				SshAuthenticationRequestEventArgs e = new SshAuthenticationRequestEventArgs(name, instruction, prompts, echo);
				OnAuthenticationRequest(e);
				// A cancel from the handler ends the login with AuthCancelledByUser.
				if (e.Cancel)
					throw new SshException(SshDisconnectReason.AuthCancelledByUser, "Authentication was cancelled.");
				// When no handler answered, each secret prompt still without a response gets the
				// password; prompts shown in clear stay as they are.
				if (e.WasIgnored)
				{
					foreach (SshAuthenticationRequestItem item in e.Items)
						if (item.IsSecret && item.Response == null)
							item.Response = password;
				}

				string[] responses = e.Items.ToResponseArray();
				object[] fields = new object[responses.Length + 1];
				// The response count comes first, then the responses in prompt order.
				fields[0] = (uint)responses.Length;
				responses.CopyTo(fields, 1);
				QY(new SshMessage(SshMessageType.UserAuthInfoResponse, fields), true);
			}
		}

		#endregion

		#region channels

		/// <summary>
		/// Opens a "session" channel.
		/// </summary>
		public SshChannel OpenSession()
		{
			// Session channels open with a 2 MiB receive window.
			return OpenChannel(SshChannelType.Session, 2 * 1024 * 1024);
		}

		public SshChannel OpenChannel(SshChannelType type, int windowSize)
		{
			if (type != SshChannelType.Session)
				throw new ArgumentException("Only session channels can be opened this way.", "type");
			return OpenChannel("session", windowSize);
		}

		/// <summary>
		/// Opens a "direct-tcpip" channel to host:port as seen from the server.
		/// </summary>
		public SshChannel OpenTcpIpTunnel(string host, int port)
		{
			if (host == null)
				throw new ArgumentNullException("host");
			return OpenChannel("direct-tcpip", 2 * 1024 * 1024, host, (uint)port, "127.0.0.1", 0u);
		}

		private SshChannel OpenChannel(string type, int windowSize, params object[] extra)
		{
			if (!this.authenticated)
				throw new InvalidOperationException("Not authenticated.");
			if (windowSize <= 0)
				throw new ArgumentOutOfRangeException("windowSize");

			uint id = this.nextChannelId++;
			SshChannel channel = new SshChannel(this, id, windowSize);
			// The channel is registered before CHANNEL_OPEN goes out, so the server's confirmation
			// or failure can be routed to it.
			this.channels[id] = channel;

			object[] fields = new object[extra.Length + 4];
			fields[0] = type;
			fields[1] = id;
			fields[2] = (uint)windowSize;
			fields[3] = (uint)ChannelMaxPacket;
			extra.CopyTo(fields, 4);
			QY(new SshMessage(SshMessageType.ChannelOpen, fields), true);

			// Packets are processed until the channel leaves None or gets an open error; messages
			// for other channels are handled on the way.
			while (channel.State == SshChannelState.None && channel.OpenError == null)
				ProcessPacket();
			if (channel.OpenError != null)
			{
				// A refused channel is removed again, so its id is no longer routed.
				this.channels.Remove(id);
				throw new SshException(channel.OpenError, null, SshExceptionStatus.OperationFailure);
			}
			return channel;
		}

		internal void RemoveChannel(SshChannel channel)
		{
			this.channels.Remove(channel.Id);
		}

		/// <summary>
		/// A factory of sockets that tunnel TCP connections through this session.
		/// </summary>
		public ISocketFactory ToSocketFactory()
		{
			// Each socket the factory creates is an SshTunnelSocket over this same session.
			return new TunnelSocketFactory(this);
		}

		private class TunnelSocketFactory
			: ISocketFactory
		{
			private readonly SshSession session;

			public TunnelSocketFactory(SshSession session)
			{
				this.session = session;
			}

			public ISocket CreateSocket()
			{
				return new SshTunnelSocket(this.session);
			}
		}

		#endregion

		#region closing

		/// <summary>
		/// Tells the server that the client ends the connection, then closes it.
		/// </summary>
		public void Disconnect()
		{
			// Calling it again after Close does nothing.
			if (this.closed)
				return;
			try
			{
				QY(new DisconnectMessage((uint)SshDisconnectReason.ByApplication, "Connection closed by the client."), true);
			}
			finally
			{
				// Close runs even when sending DISCONNECT throws.
				Close();
			}
		}

		private void Close()
		{
			if (this.closed)
				return;
			this.closed = true;
			// A copy of the channels is iterated, so the loop does not rely on the dictionary
			// staying unchanged while SetClosed runs.
			foreach (SshChannel channel in new List<SshChannel>(this.channels.Values))
				channel.SetClosed();
			try
			{
				// Errors from closing the socket are dropped, so both codecs are still closed.
				this.socket.Close();
			}
			catch (Exception)
			{
			}
			this.encoder.Close();
			this.decoder.Close();
		}

		public void Dispose()
		{
			// Dispose closes the session without sending DISCONNECT; Disconnect sends it first.
			Close();
		}

		#endregion
	}
}
