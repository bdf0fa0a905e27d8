using System;

namespace Rebex.Net
{
	/// <summary>
	/// The server's answer to ClientHello (RFC 5246 7.4.1.3): its version, random, session ID, the
	/// chosen suite and compression method, then optional extensions, which are kept as they came.
	/// </summary>
	internal class ServerHelloMessage : HandshakeMessage
	{
		private int _version;
		private byte[] _random;
		private byte[] _sessionId;
		private int _cipherSuite;
		private byte _compressionMethod;
		private byte[] _extensions;

		public ServerHelloMessage(byte[] buffer, int offset, int count)
			: base(TlsHandshakeType.ServerHello)
		{
			int end = offset + count;
			// 42 bytes is the minimum: 4 header, 2 version, 32 random, the session ID length byte,
			// 2 suite and 1 compression. The session ID is limited to 32 bytes.
			if (count < 42 || buffer[offset + 38] > 32 || count < 42 + buffer[offset + 38])
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ServerHello"));
			}
			this._version = (int)(buffer[offset + 4] << 8) + (int)buffer[offset + 5];
			this._random = new byte[32];
			Array.Copy(buffer, offset + 6, this._random, 0, 32);
			int length = (int)buffer[offset + 38];
			this._sessionId = new byte[length];
			Array.Copy(buffer, offset + 39, this._sessionId, 0, length);
			offset += 39 + length;
			this._cipherSuite = (int)(buffer[offset] << 8) + (int)buffer[offset + 1];
			this._compressionMethod = buffer[offset + 2];
			offset += 3;
			if (offset == end)
			{
				return;
			}
			// The extensions block is a 2-byte length and that many bytes, and ends the message.
			if (offset + 2 > end || offset + 2 + (int)(buffer[offset] << 8) + (int)buffer[offset + 1] != end)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ServerHello"));
			}
			this._extensions = new byte[end - offset - 2];
			Array.Copy(buffer, offset + 2, this._extensions, 0, this._extensions.Length);
		}

		public override int Length
		{
			get
			{
				int length = 42 + this._sessionId.Length;
				if (this._extensions != null)
				{
					length += 2 + this._extensions.Length;
				}
				return length;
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

		/// <summary>
		/// The two-byte code of the chosen suite, as in <see cref="TlsCipherSuiteId"/>.
		/// </summary>
		public int CipherSuite
		{
			get
			{
				return this._cipherSuite;
			}
		}

		public byte CompressionMethod
		{
			get
			{
				return this._compressionMethod;
			}
		}

		public override void Write(byte[] buffer, int offset)
		{
			base.Write(buffer, offset);
			buffer[offset + 4] = (byte)(this._version >> 8 & 255);
			buffer[offset + 5] = (byte)(this._version & 255);
			this._random.CopyTo(buffer, offset + 6);
			buffer[offset + 38] = (byte)this._sessionId.Length;
			this._sessionId.CopyTo(buffer, offset + 39);
			offset += 39 + this._sessionId.Length;
			buffer[offset] = (byte)(this._cipherSuite >> 8 & 255);
			buffer[offset + 1] = (byte)(this._cipherSuite & 255);
			buffer[offset + 2] = this._compressionMethod;
			if (this._extensions != null)
			{
				buffer[offset + 3] = (byte)(this._extensions.Length >> 8);
				buffer[offset + 4] = (byte)(this._extensions.Length & 255);
				this._extensions.CopyTo(buffer, offset + 5);
			}
		}
	}
}
