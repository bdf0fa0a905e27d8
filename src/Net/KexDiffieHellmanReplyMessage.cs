/*
 * Parses the server's Diffie-Hellman reply. The protected constructor checks the leading type byte
 * against an expected type, then reads host key, server value f and signature in that order. The
 * public constructor fixes that type to the plain reply, while subclasses may pass another. PD, RD
 * and QD hand back the stored parts.
 */
namespace Rebex.Net
{
	using System;
	using System.Text;

	internal class KexDiffieHellmanReplyMessage
		: SshMessageBase
	{
		protected KexDiffieHellmanReplyMessage(byte[] data, int offset, int length, SshMessageType type, Encoding encoding)
		{
			SshDataReader packet = new SshDataReader(data, offset, length, encoding);

			byte packetType = packet.Q();
			// A mismatched type byte ends the session with a protocol error before any field is
			// read.
			if (packetType != (byte)type)
				throw new SshException(SshDisconnectReason.ProtocolError, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Unexpected packet {0}.", (int)packetType));

			// host key, server's public value and signature
			this.serverHostKey = packet.V();
			this.f = packet.V();
			this.signature = packet.V();
		}

		public KexDiffieHellmanReplyMessage(byte[] data, int offset, int length, Encoding encoding)
		: this(data, offset, length, SshMessageType.KexDiffieHellmanReply, encoding)
		{
		}

		public byte[] PD()
		{
			return this.f;
		}

		/// <summary>
		/// Gets the signature; a bare 40-byte DSS signature is wrapped into the "ssh-dss" blob format.
		/// </summary>
		public byte[] QD()
		{
			if (this.signature.Length == 40)
			{
				// The host key blob's leading string names its algorithm; only ssh-dss triggers
				// wrapping, so a 40-byte signature under any other key type is returned unchanged.
				SshDataReader buffer = new SshDataReader(this.serverHostKey, 0, this.serverHostKey.Length, EncodingTools.ASCII);
				string publicKeyMethod = buffer.Z();

				if (publicKeyMethod == "ssh-dss")
				{
					SshMessageBuffer correctedSignature = new SshMessageBuffer(EncodingTools.ASCII);
					TC(correctedSignature, publicKeyMethod);
					TC(correctedSignature, this.signature, false);

					return correctedSignature.ToArray();
				}
			}

			return this.signature;
		}

		public byte[] RD()
		{
			return this.serverHostKey;
		}

		byte[] serverHostKey;
		byte[] f;
		byte[] signature;
	}
}
