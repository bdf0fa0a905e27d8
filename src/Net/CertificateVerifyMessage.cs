/*
 * Parses and builds the TLS CertificateVerify handshake body, a signature prefixed by its two-byte
 * big-endian length. One constructor wraps a signature to send; the other copies it out of
 * received bytes after checking that it fits within offset + length.
 */
using System;
using Rebex.Security.Certificates;
namespace Rebex.Net
{
	internal class CertificateVerifyMessage : HandshakeMessage
	{
		public CertificateVerifyMessage(byte[] signature) : base(TlsHandshakeType.CertificateVerify)
		{
			this.signature = signature;
		}
		public CertificateVerifyMessage(byte[] data, int offset, int length) : base(TlsHandshakeType.CertificateVerify)
		{
			int num = offset + 4;
			if (offset + length < num + 2)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateVerify"));
			}
			int num2 = (int) data[num] * 256 + (int) data[num + 1];
			num += 2;
			if (offset + length < num + num2)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateVerify"));
			}
			this.signature = new byte[num2];
			Array.Copy(data, num, this.signature, 0, num2);
		}
		public override int Length
		{
			get
			{
				// Four header bytes plus the two-byte length, so a 256-byte signature gives 262.
				return this.signature.Length + 6;
			}
		}
		public byte[] DC
		{
			get
			{
				return this.signature;
			}
		}
		public override void Write(byte[] buffer, int offset)
		{
			base.Write(buffer, offset);
			// The length goes at fixed positions just after the header, and the two-byte prefix
			// holds at most 65535.
			buffer[offset + 4] = (byte) (this.signature.Length >> 8 & 255);
			buffer[offset + 5] = (byte) (this.signature.Length & 255);
			this.signature.CopyTo(buffer, offset + 6);
		}
		private byte[] signature;
	}
}
