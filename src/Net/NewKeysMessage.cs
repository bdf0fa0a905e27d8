/*
 * Builds the one-byte message that switches a session to newly negotiated keys, and parses a
 * received one; parsing checks only the type byte and keeps nothing.
 */
namespace Rebex.Net
{
	using System;
	using System.Text;

	internal class NewKeysMessage
		: SshMessageBase
	{
		public NewKeysMessage()
		{
		}

		public NewKeysMessage(byte[] data, int offset, int length, Encoding encoding)
		{
			SshDataReader packet = new SshDataReader(data, offset, length, encoding);

			byte packetType = packet.Q();
			// Any other type byte ends the session as a protocol error that reports the number it
			// received.
			if (packetType != (byte)SshMessageType.NewKeys)
				throw new SshException(SshDisconnectReason.ProtocolError, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Unexpected packet {0}.", (int)packetType));
		}

		public override void TC(SshMessageBuffer buf)
		{
			TC(buf, (byte)SshMessageType.NewKeys);
		}
	}
}
