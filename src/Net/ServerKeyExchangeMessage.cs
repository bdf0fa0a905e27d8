using System;

namespace Rebex.Net
{
	/// <summary>
	/// The server's Diffie-Hellman parameters (RFC 5246 7.4.3): p, g and Ys, each with a 2-byte
	/// length, then the signature over the randoms and these parameters. From TLS 1.2 on the
	/// signature is led by its hash and signature algorithm bytes. An anonymous exchange ends after
	/// Ys and has no signature.
	/// </summary>
	internal class ServerKeyExchangeMessage : HandshakeMessage
	{
		private TlsProtocol _protocol;
		private byte[] _p;
		private byte[] _g;
		private byte[] _ys;
		private ushort _signatureAlgorithm;
		private byte[] _signature;

		public ServerKeyExchangeMessage(byte[] buffer, int offset, int count, TlsProtocol protocol)
			: base(TlsHandshakeType.ServerKeyExchange)
		{
			this._protocol = protocol;
			int end = offset + count;
			offset += 4;
			this._p = ReadVector(buffer, ref offset, end);
			this._g = ReadVector(buffer, ref offset, end);
			this._ys = ReadVector(buffer, ref offset, end);
			if (offset == end)
			{
				return;
			}
			if (protocol >= TlsProtocol.TLS12)
			{
				if (offset + 2 > end)
				{
					throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ServerKeyExchange"));
				}
				// The hash byte, then the signature byte, e.g. 0x0401 is SHA-256 with RSA.
				this._signatureAlgorithm = (ushort)((int)buffer[offset] * 256 + (int)buffer[offset + 1]);
				offset += 2;
			}
			this._signature = ReadVector(buffer, ref offset, end);
			if (offset != end)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ServerKeyExchange"));
			}
		}

		/// <summary>
		/// Reads a 2-byte big-endian length and that many bytes, which must fit before end.
		/// </summary>
		private static byte[] ReadVector(byte[] buffer, ref int offset, int end)
		{
			if (offset + 2 > end)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ServerKeyExchange"));
			}
			int length = (int)buffer[offset] * 256 + (int)buffer[offset + 1];
			offset += 2;
			if (offset + length > end)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ServerKeyExchange"));
			}
			byte[] value = new byte[length];
			Array.Copy(buffer, offset, value, 0, length);
			offset += length;
			return value;
		}

		public override int Length
		{
			get
			{
				int length = 4 + 6 + this._p.Length + this._g.Length + this._ys.Length;
				if (this._signature != null)
				{
					length += 2 + this._signature.Length;
					if (this._protocol >= TlsProtocol.TLS12)
					{
						length += 2;
					}
				}
				return length;
			}
		}

		/// <summary>
		/// The prime modulus, big-endian.
		/// </summary>
		public byte[] P
		{
			get
			{
				return this._p;
			}
		}

		/// <summary>
		/// The generator, big-endian.
		/// </summary>
		public byte[] G
		{
			get
			{
				return this._g;
			}
		}

		/// <summary>
		/// The server's public value g^Xs mod p, big-endian.
		/// </summary>
		public byte[] Ys
		{
			get
			{
				return this._ys;
			}
		}

		/// <summary>
		/// The hash and signature algorithm of the signature; 0 before TLS 1.2.
		/// </summary>
		public ushort SignatureAlgorithm
		{
			get
			{
				return this._signatureAlgorithm;
			}
		}

		/// <summary>
		/// Null for an anonymous exchange.
		/// </summary>
		public byte[] Signature
		{
			get
			{
				return this._signature;
			}
		}

		public override void Write(byte[] buffer, int offset)
		{
			base.Write(buffer, offset);
			offset += 4;
			offset = WriteVector(this._p, buffer, offset);
			offset = WriteVector(this._g, buffer, offset);
			offset = WriteVector(this._ys, buffer, offset);
			if (this._signature != null)
			{
				if (this._protocol >= TlsProtocol.TLS12)
				{
					buffer[offset] = (byte)(this._signatureAlgorithm >> 8 & 255);
					buffer[offset + 1] = (byte)(this._signatureAlgorithm & 255);
					offset += 2;
				}
				WriteVector(this._signature, buffer, offset);
			}
		}

		private static int WriteVector(byte[] value, byte[] buffer, int offset)
		{
			buffer[offset] = (byte)(value.Length >> 8 & 255);
			buffer[offset + 1] = (byte)(value.Length & 255);
			value.CopyTo(buffer, offset + 2);
			return offset + 2 + value.Length;
		}
	}
}
