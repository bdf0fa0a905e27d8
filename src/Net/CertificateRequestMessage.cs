/*
 * Parses and builds the TLS CertificateRequest handshake body. It holds a list of certificate
 * types counted by one byte, then from TLS 1.2 a list of two-byte signature algorithm codes
 * counted by two bytes, then a list of distinguished names counted by two bytes, each name with
 * its own two-byte length. The sending constructor fills in fixed type and algorithm codes and
 * takes the names from the caller; the parsing constructor reads all three from received bytes.
 * Both choose whether the algorithm list is present by protocol version, so sender and receiver
 * must use the same version for the layouts to match.
 */
using System;
using System.Collections;
using Rebex.Security.Certificates;
namespace Rebex.Net
{
	internal class CertificateRequestMessage : HandshakeMessage
	{
		/// <summary>
		/// The signature algorithm list is set only from TLS 1.2. When it stays null, Length and Write
		/// leave that field out.
		/// </summary>
		public CertificateRequestMessage(DistinguishedName[] caDistinguishedNames, TlsProtocol version) : base(TlsHandshakeType.CertificateRequest)
		{
			this.authorities = caDistinguishedNames;
			// These codes are written as they stand; this constructor sends the same types for
			// each request it builds.
			this.certificateTypes = new byte[]
			{
				1,
				2
			};
			if (version >= TlsProtocol.TLS12)
			{
				this.signatureAlgorithms = new ushort[]
				{
					257,
					513,
					1025,
					1281,
					1537,
					514
				};
			}
		}
		public CertificateRequestMessage(byte[] data, int offset, int length, TlsProtocol version) : base(TlsHandshakeType.CertificateRequest)
		{
			// Skips the four-byte handshake header. Each check below compares against offset +
			// length, the end of this message, and fails with a DecodeError alert.
			int num = offset + 4;
			if (offset + length < num + 1)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateRequest"));
			}
			int num2 = (int) data[num];
			num++;
			if (offset + length < num + num2)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateRequest"));
			}
			this.certificateTypes = new byte[num2];
			Array.Copy(data, num, this.certificateTypes, 0, num2);
			num += num2;
			if (version >= TlsProtocol.TLS12)
			{
				if (offset + length < num + 2)
				{
					throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateRequest"));
				}
				num2 = (int) data[num] * 256 + (int) data[num + 1];
				num += 2;
				// Each algorithm code takes two bytes, so an odd byte count is rejected; a count
				// of 12 yields six codes.
				if (offset + length < num + num2 || (num2 & 1) != 0)
				{
					throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateRequest"));
				}
				num2 >>= 1;
				this.signatureAlgorithms = new ushort[num2];
				for (int i = 0; i < num2; i++)
				{
					this.signatureAlgorithms[i] = (ushort) ((int) data[num] * 256 + (int) data[num + 1]);
					num += 2;
				}
			}
			if (offset + length < num + 2)
			{
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateRequest"));
			}
			num2 = (int) data[num] * 256 + (int) data[num + 1];
			num += 2;
			// num3 marks the end of the name list. A list length of zero leaves the loop unrun and
			// gives an empty array, not null.
			int num3 = num + num2;
			ArrayList arrayList = new ArrayList();
			while (num < num3)
			{
				if (offset + length < num + 2)
				{
					throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateRequest"));
				}
				num2 = (int) data[num] * 256 + (int) data[num + 1];
				if (offset + length < num + 2 + num2)
				{
					throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "CertificateRequest"));
				}
				byte[] rawName = new byte[num2];
				Array.Copy(data, num + 2, rawName, 0, num2);
				DistinguishedName value = new DistinguishedName(rawName);
				int num4 = arrayList.Add(value);
				num += 2 + num2;
			}
			this.authorities = (DistinguishedName[]) arrayList.ToArray(typeof(DistinguishedName));
		}
		public DistinguishedName[] EC
		{
			get
			{
				return this.authorities;
			}
		}
		public override int Length
		{
			get
			{
				// This must match the bytes Write writes. Two types, six algorithms and no names give
				// 4+3+14+2 = 23.
				int num = 4;
				num += 1 + this.certificateTypes.Length;
				if (this.signatureAlgorithms != null)
				{
					num += 2 + this.signatureAlgorithms.Length * 2;
				}
				num += 2;
				for (int i = 0; i < this.authorities.Length; i++)
				{
					num += this.authorities[i].ToArray().Length + 2;
				}
				return num;
			}
		}
		public override void Write(byte[] buffer, int offset)
		{
			base.Write(buffer, offset);
			offset += 4;
			buffer[offset] = (byte) this.certificateTypes.Length;
			offset++;
			this.certificateTypes.CopyTo(buffer, offset);
			offset += this.certificateTypes.Length;
			if (this.signatureAlgorithms != null)
			{
				int num = this.signatureAlgorithms.Length * 2;
				buffer[offset] = (byte) (num >> 8 & 255);
				buffer[offset + 1] = (byte) (num & 255);
				offset += 2;
				for (int i = 0; i < this.signatureAlgorithms.Length; i++)
				{
					buffer[offset] = (byte) (this.signatureAlgorithms[i] >> 8 & 255);
					buffer[offset + 1] = (byte) (this.signatureAlgorithms[i] & 255);
					offset += 2;
				}
			}
			// Reserves two bytes for the name-list length, which is known only after the names are
			// written and is filled in at the end.
			offset += 2;
			int num2 = offset;
			for (int j = 0; j < this.authorities.Length; j++)
			{
				byte[] array = this.authorities[j].ToArray();
				buffer[offset] = (byte) (array.Length >> 8 & 255);
				buffer[offset + 1] = (byte) (array.Length & 255);
				offset += 2;
				array.CopyTo(buffer, offset);
				offset += array.Length;
			}
			// offset now holds the bytes written for names. Names of 50 and 70 bytes give
			// 2+50+2+70 = 124, stored big-endian in the reserved pair.
			offset -= num2;
			buffer[num2 - 2] = (byte) (offset >> 8 & 255);
			buffer[num2 - 1] = (byte) (offset & 255);
		}
		private byte[] certificateTypes;
		private ushort[] signatureAlgorithms;
		private DistinguishedName[] authorities;
	}
}
