/*
 * Frames SSH packets without encryption. ReadPacketLength parses and checks the 5-byte header and
 * stores the payload size, which DecodePacket then uses to copy the payload out, so the two must
 * be called in that order for each packet. EncodePacket writes the length, padding length, payload
 * and random padding into the caller's buffer. Sending and receiving advance the same sequence
 * counter.
 */
namespace Rebex.Net
{
	using System;

	/// <summary>
	/// The packet codec before the first key exchange: no cipher, no MAC, no compression. Like the
	/// encrypted codecs, SequenceNumber reports the last number used, so it starts one below 0.
	/// </summary>
	internal class PlainPacketCodec
		: PacketCodec
	{
		private uint sequenceNumber = uint.MaxValue;
		/// <summary>
		/// Set by ReadPacketLength and read by DecodePacket; stays -1 until the first header has
		/// been read.
		/// </summary>
		private int payloadLength = -1;

		public override uint SequenceNumber
		{
			get { return this.sequenceNumber; }
		}

		public override int BlockSize
		{
			get { return 8; }
		}

		public override int MacSize
		{
			get { return 0; }
		}

		public override int DecryptFirstBlock(byte[] packet)
		{
			// No block needs decrypting, so the whole first block counts as ready.
			return BlockSize;
		}

		public override int ReadPacketLength(byte[] packet)
		{
			int packetLength = packet[0] << 24 | packet[1] << 16 | packet[2] << 8 | packet[3];
			int paddingLength = packet[4];
			// The length must be 5 to 16777215 and leave room for the padding-length byte. A first
			// byte of 128 or more makes the int negative, so that check rejects it too.
			if (packetLength < 5 || packetLength > 16777215 || paddingLength >= packetLength)
				throw new SshException(SshDisconnectReason.D, "Received invalid packet.");
			// The 1 is the padding-length byte itself; for example, length 12 and padding 4 leave
			// a 7-byte payload.
			this.payloadLength = packetLength - paddingLength - 1;
			// The 4-byte length field is not part of packetLength, so it is added back to give the
			// full packet size.
			return packetLength + 4;
		}

		public override int DecodePacket(byte[] packet, out byte[] payload)
		{
			this.sequenceNumber++;
			payload = new byte[this.payloadLength];
			Array.Copy(packet, 5, payload, 0, this.payloadLength);
			return this.payloadLength;
		}

		public override int EncodePacket(byte[] payload, int length, byte[] packet)
		{
			this.sequenceNumber++;
			// This rounds the payload plus the 5 header bytes up to a multiple of 8 and then
			// enforces at least 4 padding bytes. A 7-byte payload gives 16 bytes with 4 padding. A
			// 3-byte payload first gives 8 bytes with 0 padding, which grows to 16 bytes with 8
			// padding.
			int paddedLength = ((length + 5 - 1) / BlockSize + 1) * BlockSize;
			int paddingLength = paddedLength - length - 5;
			if (paddingLength < 4)
			{
				paddedLength += BlockSize;
				paddingLength += BlockSize;
			}
			int packetLength = length + paddingLength + 1;
			packet[0] = (byte)(packetLength >> 24);
			packet[1] = (byte)(packetLength >> 16);
			packet[2] = (byte)(packetLength >> 8);
			packet[3] = (byte)packetLength;
			packet[4] = (byte)paddingLength;
			Array.Copy(payload, 0, packet, 5, length);
			Rebex.Helpers.BinaryHelper.FillRandom(packet, length + 5, paddingLength);
			// The returned size includes the length field and no MAC.
			return paddedLength;
		}
	}
}
