namespace Rebex.Net
{
	using System;
	using System.Text;

	/// <summary>
	/// Message telling the peer that new keys are in use; it carries only its type byte.
	/// </summary>
	internal class HFB
		: NDB
	{
		public HFB()
		{
		}

		/// <summary>
		/// Checks only that the received message has the new-keys type.
		/// </summary>
		public HFB(byte[] data, int offset, int length, Encoding encoding)
		{
			LDB packet = new LDB(data, offset, length, encoding);

			byte packetType = packet.Q();
			if (packetType != (byte)AFB.NewKeys)
				throw new SshException(MGB.ProtocolError, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Unexpected packet {0}.", (int)packetType));
		}

		public override void TC(MDB buf)
		{
			TC(buf, (byte)AFB.NewKeys);
		}
	}
}
