/*
 * Parses and builds the TLS Certificate handshake body: a three-byte total length, then
 * certificates, each with its own three-byte length prefix. The parsing constructor turns received
 * bytes into a CertificateChain. The other constructor takes a chain and computes the total up
 * front, so that Length and Write agree.
 */
using System;
using Rebex.Security.Certificates;
namespace Rebex.Net
{
	internal class CertificateMessage : HandshakeMessage
	{
		public CertificateMessage(byte[] data, int offset, int length) : base(TlsHandshakeType.Certificate)
		{
			// Skips the four-byte handshake header. Every read below is bounded by offset +
			// length, the end of this message.
			int num = offset + 4;
			if (offset + length < num + 3)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "Certificate"));
			}
			// This is a three-byte big-endian length: bytes 00 05 1A give 5*256+26 = 1306.
			int num2 = (int) data[num] * 65536 + (int) data[num + 1] * 256 + (int) data[num + 2];
			this.certificatesLength = num2;
			num += 3;
			int num3 = num + num2;
			this.chain = new CertificateChain();
			while (num < num3)
			{
				if (offset + length < num + 3)
				{
					throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "Certificate"));
				}
				num2 = (int) data[num] * 65536 + (int) data[num + 1] * 256 + (int) data[num + 2];
				if (offset + length < num + 3 + num2)
				{
					throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "Certificate"));
				}
				byte[] certRawData = new byte[num2];
				// Each certificate gets its own copy, so it does not depend on the input buffer
				// afterwards.
				Array.Copy(data, num + 3, certRawData, 0, num2);
				Certificate value = new Certificate(certRawData);
				int num4 = this.chain.Add(value);
				num += 3 + num2;
			}
		}
		public CertificateMessage(CertificateChain chain) : base(TlsHandshakeType.Certificate)
		{
			this.chain = chain;
			// The total is fixed here, so the chain must not change afterwards or Write would
			// disagree with Length. Certificates of 500 and 800 bytes give 3+500+3+800 = 1306.
			this.certificatesLength = 0;
			for (int i = 0; i < this.chain.Count; i++)
			{
				this.certificatesLength += 3 + this.chain[i].GetRawCertData().Length;
			}
		}
		public override int Length
		{
			get
			{
				// Four header bytes plus the three-byte total, so a total of 1306 gives 1313.
				return this.certificatesLength + 7;
			}
		}
		public override void Write(byte[] buffer, int offset)
		{
			base.Write(buffer, offset);
			offset += 4;
			buffer[offset] = (byte) (this.certificatesLength >> 16 & 255);
			buffer[offset + 1] = (byte) (this.certificatesLength >> 8 & 255);
			buffer[offset + 2] = (byte) (this.certificatesLength & 255);
			offset += 3;
			for (int i = 0; i < this.chain.Count; i++)
			{
				byte[] rawCertData = this.chain[i].GetRawCertData();
				buffer[offset] = (byte) (rawCertData.Length >> 16 & 255);
				buffer[offset + 1] = (byte) (rawCertData.Length >> 8 & 255);
				buffer[offset + 2] = (byte) (rawCertData.Length & 255);
				offset += 3;
				rawCertData.CopyTo(buffer, offset);
				offset += rawCertData.Length;
			}
		}
		public CertificateChain BC
		{
			get
			{
				return this.chain;
			}
		}
		private CertificateChain chain;
		private int certificatesLength;
	}
}
