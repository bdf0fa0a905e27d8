/*
 * Parses a received key-exchange packet: checks its type byte, then reads two values in order, p
 * then g, which SD and TD return.
 */
namespace Rebex.Net
{
	using System;
	using System.Text;

	internal class KexDiffieHellmanGroupExchangeGroupMessage
		: SshMessageBase
	{
		public KexDiffieHellmanGroupExchangeGroupMessage(byte[] data, int offset, int length, Encoding encoding)
		{
			SshDataReader packet = new SshDataReader(data, offset, length, encoding);

			byte packetType = packet.Q();
			// Any other type byte raises a ProtocolError SshException before p or g is read.
			if (packetType != (byte)SshMessageType.KexDiffieHellmanReply)
				throw new SshException(SshDisconnectReason.ProtocolError, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Unexpected packet {0}.", (int)packetType));

			this.p = packet.V();
			this.g = packet.V();
		}

		public byte[] SD()
		{
			return this.p;
		}

		public byte[] TD()
		{
			return this.g;
		}

		readonly byte[] p;
		readonly byte[] g;
	}
}
