/*
 * Models TLS record fragments, meaning alerts, change-cipher-spec and handshake messages, that can
 * each report their encoded size and write themselves into a buffer. Fragment.ToArray sizes an
 * array from Length and fills it through Write. Handshake subclasses call the base Write to emit
 * the 4-byte type and length header, then lay out their own body after it. HandshakeMessage.Parse
 * chooses a subclass from the first byte. ClientHelloMessage both parses an incoming hello, in TLS
 * or SSL 2.0 layout, and builds an outgoing one from a cipher-suite bit mask using the shared
 * flag/code table.
 */
using System;
using System.Collections;

using Rebex.Net;

namespace Rebex.Net
{
	[Serializable]
	internal abstract class Fragment
	{
		private TlsContentType _contentType;

		public abstract void Write(byte[] buffer, int offset);

		public abstract int Length { get; }

		public Fragment(TlsContentType contentType)
		{
			this._contentType = contentType;
		}

		public TlsContentType ContentType
		{
			get
			{
				return this._contentType;
			}
		}

		/// <summary>
		/// Relies on Length and Write agreeing; Write must fill exactly Length bytes.
		/// </summary>
		public byte[] ToArray()
		{
			byte[] data = new byte[this.Length];
			this.Write(data, 0);
			return data;
		}
	}

	[Serializable]
	internal class Alert : Fragment
	{
		private byte _level;
		private byte _description;

		public Alert(TlsAlertLevel level, TlsAlertDescription description)
			: base(TlsContentType.Alert)
		{
			this._level = (byte)level;
			this._description = (byte)description;
		}

		public Alert(byte level, byte description)
			: base(TlsContentType.Alert)
		{
			this._level = level;
			this._description = description;
		}

		public byte Level
		{
			get
			{
				return this._level;
			}
		}

		public byte Description
		{
			get
			{
				return this._description;
			}
		}

		public bool IsFatal
		{
			get
			{
				// Any level other than 1, the warning level, is fatal; at warning level only the
				// listed descriptions are non-fatal.
				if (this._level != 1)
					return true;

				switch (this._description)
				{
					case 0: // close notify
					case 42: // Bad certificate
					case 43: // Unsupported Certificate
					case 44: // Certificate revoked
					case 45: // Certificate expired
					case 46: // Certificate unknown
					case 51: // decrypt_error
					case 90: // user_canceled
					case 100: // no_renegotatiation
						return false;
					default:
						return true;
				}
			}
		}

		/// <summary>
		/// Looks only at the description byte, whatever the level.
		/// </summary>
		public bool IsCloseNotify
		{
			get
			{
				return this._description == 0;
			}
		}

		public override int Length
		{
			get
			{
				return 2;
			}
		}

		public override void Write(byte[] buffer, int offset)
		{
			buffer[offset] = this._level;
			buffer[offset + 1] = this._description;
		}
	}

	internal class ChangeCipherSpecMessage : Fragment
	{
		public ChangeCipherSpecMessage()
			: base(TlsContentType.ChangeCipherSpec)
		{
		}

		public override int Length
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// The change-cipher-spec body is the single byte 1.
		/// </summary>
		public override void Write(byte[] buffer, int offset)
		{
			buffer[offset] = 1;
		}
	}

	internal abstract class HandshakeMessage : Fragment
	{
		private TlsHandshakeType _handshakeType;

		public HandshakeMessage(TlsHandshakeType handshakeType)
			: base(TlsContentType.Handshake)
		{
			this._handshakeType = handshakeType;
		}

		/// <summary>
		/// Writes the 4-byte handshake header: type, then the 24-bit body length big-endian; e.g.
		/// Length 46 gives body 42, bytes 00 00 2A. Subclasses write their body from offset + 4.
		/// </summary>
		public override void Write(byte[] buffer, int offset)
		{
			int bodyLength = this.Length - 4;
			buffer[offset] = (byte)this._handshakeType;
			buffer[offset + 1] = (byte)(bodyLength >> 16 & 255);
			buffer[offset + 2] = (byte)(bodyLength >> 8 & 255);
			buffer[offset + 3] = (byte)(bodyLength & 255);
		}

		public TlsHandshakeType HandshakeType
		{
			get
			{
				return this._handshakeType;
			}
		}

		/// <summary>
		/// Chooses the message class from the handshake type byte; unknown types return null, so
		/// callers must handle null.
		/// </summary>
		public static HandshakeMessage Parse(byte[] buffer, int offset, int count, TlsProtocol protocol)
		{
			switch (buffer[offset])
			{
				case 0:
					return new HelloRequestMessage(buffer, offset, count);
				case 1:
					return new ClientHelloMessage(buffer, offset, count);
				case 2:
					return new ServerHelloMessage(buffer, offset, count);
				case 11:
					return new CertificateMessage(buffer, offset, count);
				case 12:
					return new ServerKeyExchangeMessage(buffer, offset, count, protocol);
				case 13:
					return new CertificateRequestMessage(buffer, offset, count, protocol);
				case 14:
					return new ServerHelloDoneHandshake(buffer, offset, count);
				case 15:
					return new CertificateVerifyMessage(buffer, offset, count);
				case 16:
					return new ClientKeyExchangeHandshake(buffer, offset, count);
				case 20:
					return new FinishedHandshake(buffer, offset, count);
				default:
					return null;
			}
		}
	}

	internal abstract class SuiteListMessage : HandshakeMessage
	{
		/// <summary>
		/// Flat list of pairs: even index is a bit tested against the TlsCipherSuite mask, odd
		/// index is the 16-bit suite code written on the wire; the order of the pairs sets the
		/// order of suites in an outgoing hello.
		/// </summary>
		protected static readonly long[] SuiteCodes = new long[]
		{
			536870912L, 107L, 
			134217728L, 103L, 
			33554432L, 61L, 
			16777216L, 60L, 
			268435456L, 106L, 
			67108864L, 64L, 
			4194304L, 51L, 
			8388608L, 57L, 
			512L, 47L, 
			1024L, 53L, 
			16384L, 50L, 
			32768L, 56L, 
			2097152L, 22L, 
			64L, 10L, 
			8192L, 19L, 
			4L, 5L, 
			2L, 4L, 
			262144L, 102L, 
			1048576L, 21L, 
			32L, 9L, 
			4096L, 18L, 
			128L, 98L, 
			256L, 100L, 
			65536L, 99L, 
			131072L, 101L, 
			524288L, 20L, 
			1L, 3L, 
			8L, 6L, 
			16L, 8L, 
			2048L, 17L, 
			144115188075855872L, 109L, 
			36028797018963968L, 108L, 
			72057594037927936L, 62322L, 
			9007199254740992L, 58L, 
			18014398509481984L, 52L, 
			4611686018427387904L, 24L, 
			2305843009213693952L, 27L, 
			1152921504606846976L, 26L, 
			576460752303423488L, 23L, 
			288230376151711744L, 25L

		};

		protected const long SuiteGroup1 = 336066560L;

		protected const long SuiteGroup2 = 737675263L;

		protected const long SuiteGroup3 = 9214364838623442944L;

		protected const long SuiteGroup4 = 9214364837600034816L;

		protected const long SuiteGroup5 = 864691128455661593L;

		protected const long SuiteGroup6 = 196992L;

		protected const long SuiteGroup7 = 1152921504607899680L;

		public SuiteListMessage(TlsHandshakeType handshakeType)
			: base(handshakeType)
		{
		}
	}

	internal class HelloRequestMessage : HandshakeMessage
	{
		/// <summary>
		/// A hello request has an empty body, so the buffer is not read.
		/// </summary>
		public HelloRequestMessage(byte[] buffer, int offset, int count)
			: base(TlsHandshakeType.HelloRequest)
		{
		}

		public HelloRequestMessage()
			: base(TlsHandshakeType.HelloRequest)
		{
		}

		public override int Length
		{
			get
			{
				return 4;
			}
		}

		public override void Write(byte[] buffer, int offset)
		{
			base.Write(buffer, offset);
		}
	}

	internal class ClientHelloMessage : SuiteListMessage
	{
		private int _version;
		private byte[] _random;
		private byte[] _sessionId;
		private byte[] _cipherSuites;
		private byte[] _compressionMethods;

		public ClientHelloMessage(byte[] buffer, int offset, int count)
			: base(TlsHandshakeType.ClientHello)
		{
			// Byte offset+1 is the high byte of the 24-bit length in a TLS header but the major
			// version in an SSL 2.0 style hello; 2 or more is taken as the latter.
			if (buffer[offset + 1] >= 2)
			{
				this.ParseSsl2(buffer, offset, count);
				return;
			}
			int end = offset + count;
			// 42 is the smallest body: 4 header, 2 version, 32 random and one length byte each for
			// session id, cipher suites (two bytes) and compression.
			if (count < 42)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ClientHello"));
			}
			// The session id length byte sits at offset 38 (4 + 2 + 32) and may not exceed 32 or
			// overrun the message.
			if (buffer[38 + offset] < 0 || buffer[38 + offset] > 32 || count - buffer[38 + offset] - 42 < 0)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, "Message with invalid SessionID.");
			}
			this._version = (int)(buffer[offset + 4] << 8) + (int)buffer[offset + 5];
			this._random = new byte[32];
			Array.Copy(buffer, offset + 6, this._random, 0, 32);
			offset += 38;
			int length = (int)buffer[offset];
			this._sessionId = new byte[length];
			offset++;
			if (length > 0)
			{
				Array.Copy(buffer, offset, this._sessionId, 0, length);
				offset += length;
			}
			// The cipher-suite list length is two bytes, big-endian.
			length = (int)(buffer[offset] << 8) + (int)buffer[offset + 1];
			// The suite list plus the following compression-length byte must fit inside the
			// message.
			if (offset + 2 + length + 1 > end)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ClientHello"));
			}
			this._cipherSuites = new byte[length];
			offset += 2;
			if (length > 0)
			{
				Array.Copy(buffer, offset, this._cipherSuites, 0, length);
				offset += length;
			}
			length = (int)buffer[offset];
			// Bytes after the compression methods are not read.
			if (offset + 1 + length > end)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ClientHello"));
			}
			this._compressionMethods = new byte[length];
			offset++;
			if (length > 0)
			{
				Array.Copy(buffer, offset, this._compressionMethods, 0, length);
				offset += length;
			}
		}

		public ClientHelloMessage(TlsProtocol protocol, TlsCipherSuite suites, byte[] sessionId, int preferredSuite)
			: base(TlsHandshakeType.ClientHello)
		{
			this._version = (int)protocol;
			// The first 4 random bytes are the current UTC seconds since 1970, big-endian; the
			// other 28 are random.
			DateTime now = DateTime.Now;
			TimeSpan utcTime = now.ToUniversalTime() - new DateTime(1970, 1, 1);
			long seconds = (long)utcTime.TotalSeconds;
			this._random = new byte[32];
			this._random[0] = (byte)(seconds >> 24 & 255L);
			this._random[1] = (byte)(seconds >> 16 & 255L);
			this._random[2] = (byte)(seconds >> 8 & 255L);
			this._random[3] = (byte)(seconds & 255L);
			Helpers.BinaryHelper.FillRandom(this._random, 4, 28);
			// A null session id is sent as an empty one.
			if (sessionId == null)
			{
				this._sessionId = new byte[0];
			}
			else
			{
				this._sessionId = sessionId;
			}
			ArrayList arrayList = new ArrayList();
			for (int i = 0; i < SuiteCodes.Length; i += 2)
			{
				long flag = SuiteCodes[i];
				int code = (int)SuiteCodes[i + 1];
				// Each suite whose bit is set in the mask is added as two big-endian bytes,
				// skipping the preferred suite so it appears only once.
				if (code != preferredSuite && ((long)suites & flag) != 0L)
				{
					arrayList.Add((byte)(code >> 8 & 255));
					arrayList.Add((byte)(code & 255));
				}
			}
			// A negative value means no preference; otherwise the suite goes first, even if its
			// bit is not set. Inserting the low byte and then the high byte at index 0 yields
			// high, low order, e.g. 0x1234 gives 12 34.
			if (preferredSuite >= 0)
			{
				arrayList.Insert(0, (byte)(preferredSuite & 255));
				arrayList.Insert(0, (byte)(preferredSuite >> 8 & 255));
			}
			this._cipherSuites = (byte[])arrayList.ToArray(typeof(byte));
			// Offers a single compression method of value 0.
			this._compressionMethods = new byte[1];
		}

		public override int Length
		{
			get
			{
				return 42 + this._sessionId.Length + this._cipherSuites.Length + this._compressionMethods.Length;
			}
		}

		public int Version
		{
			get
			{
				return this._version;
			}
		}

		public byte[] Random
		{
			get
			{
				return this._random;
			}
		}

		public byte[] SessionId
		{
			get
			{
				return this._sessionId;
			}
		}

		public byte[] CompressionMethods
		{
			get
			{
				return this._compressionMethods;
			}
		}

		public byte[] CipherSuites
		{
			get
			{
				return this._cipherSuites;
			}
		}

		/// <summary>
		/// Body layout: version, random, 1-byte session id length and id, 2-byte suite list length
		/// and suites, 1-byte compression count and methods.
		/// </summary>
		public override void Write(byte[] buffer, int offset)
		{
			base.Write(buffer, offset);
			buffer[offset + 4] = (byte)(this._version >> 8 & 255);
			buffer[offset + 5] = (byte)(this._version & 255);
			offset += 6;
			this._random.CopyTo(buffer, offset);
			offset += this._random.Length;
			buffer[offset] = (byte)this._sessionId.Length;
			this._sessionId.CopyTo(buffer, offset + 1);
			offset += 1 + this._sessionId.Length;
			buffer[offset] = (byte)(this._cipherSuites.Length >> 8);
			buffer[offset + 1] = (byte)(this._cipherSuites.Length & 255);
			this._cipherSuites.CopyTo(buffer, offset + 2);
			offset += 2 + this._cipherSuites.Length;
			buffer[offset] = (byte)this._compressionMethods.Length;
			this._compressionMethods.CopyTo(buffer, offset + 1);
		}

		/// <summary>
		/// SSL 2.0 hello layout: type, 2-byte version, then three 2-byte lengths for cipher specs,
		/// session id and challenge, followed by the data.
		/// </summary>
		private void ParseSsl2(byte[] buffer, int offset, int count)
		{
			if (count < 9)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ClientHello"));
			}
			this._version = (int)(buffer[offset + 1] << 8) + (int)buffer[offset + 2];
			int cipherSpecLength = (int)(buffer[offset + 3] << 8) + (int)buffer[offset + 4];
			int sessionIdLength = (int)(buffer[offset + 5] << 8) + (int)buffer[offset + 6];
			int challengeLength = (int)(buffer[offset + 7] << 8) + (int)buffer[offset + 8];
			// SSL 2.0 cipher specs are 3 bytes each, and all three sections must fit within count.
			if (cipherSpecLength % 3 != 0 || 9 + cipherSpecLength + sessionIdLength + challengeLength > count)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ClientHello"));
			}
			ArrayList arrayList = new ArrayList();
			int position = offset + 9;
			// Only specs whose first byte is zero are kept, and their last two bytes are stored as
			// a TLS suite code.
			for (int i = 0; i < cipherSpecLength; i += 3)
			{
				if (buffer[position] == 0)
				{
					arrayList.Add(buffer[position + 1]);
					arrayList.Add(buffer[position + 2]);
				}
				position += 3;
			}
			this._cipherSuites = (byte[])arrayList.ToArray(typeof(byte));
			this._sessionId = new byte[sessionIdLength];
			Array.Copy(buffer, position, this._sessionId, 0, sessionIdLength);
			position += sessionIdLength;
			this._random = new byte[32];
			// The challenge fills the 32-byte random right-aligned; e.g. a 16-byte challenge goes
			// into random[16..31], leaving the first 16 bytes zero.
			if (challengeLength > 0)
			{
				if (challengeLength <= 32)
				{
					Array.Copy(buffer, position, this._random, 32 - challengeLength, challengeLength);
				}
				else
				{
					// A challenge longer than 32 bytes contributes only its last 32 bytes.
					Array.Copy(buffer, position + challengeLength - 32, this._random, 0, 32);
				}
			}
			position += challengeLength;
			// This layout carries no compression methods, so the list is left empty.
			this._compressionMethods = new byte[0];
		}
	}
}
