/*
 * Frames, MACs, encrypts and optionally compresses SSH binary packets, and builds or parses a few
 * fixed transport messages. PacketEncoder and PacketDecoder each handle one direction. Both derive
 * from EncryptedPacketCodec, which holds the packet sequence number and computes the MAC over that
 * number followed by the cleartext packet. A new codec takes its starting sequence number from the
 * codec it replaces. When compression is requested and the old codec is of the same kind, it also
 * takes that codec's compression flag. On receive, each packet must go through DecryptFirstBlock,
 * ReadPacketLength and DecodePacket in that order, while the message classes write themselves
 * through TC and reject a parsed message whose leading type byte differs.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Rebex.IO.Compression;
using IHashTransform = Rebex.Security.Cryptography.IHashTransform;

namespace Rebex.Net
{
	/// <summary>
	/// Shared contract for one direction of packet processing; the encryption codecs read
	/// SequenceNumber from the codec they replace, and Close and EnableCompression do nothing
	/// unless overridden.
	/// </summary>
	internal abstract class PacketCodec
	{
		public abstract uint SequenceNumber { get; }
		public abstract int BlockSize { get; }
		public abstract int MacSize { get; }

		public abstract int DecryptFirstBlock(byte[] packet);
		public abstract int ReadPacketLength(byte[] packet);
		public abstract int DecodePacket(byte[] packet, out byte[] payload);
		public abstract int EncodePacket(byte[] payload, int length, byte[] packet);

		public virtual void Close()
		{
		}

		public virtual void EnableCompression()
		{
		}
	}

	internal abstract class EncryptedPacketCodec : PacketCodec
	{
		/// <summary>
		/// Reused four-byte buffer for the big-endian form of the sequence number fed to the MAC.
		/// </summary>
		private readonly byte[] sequenceBytes = new byte[4];
		private uint sequenceNumber;
		private readonly ICryptoTransform cipher;
		private readonly IHashTransform mac;
		private readonly int macSize;
		private readonly int blockSize;

		public EncryptedPacketCodec(PacketCodec previous, IHashTransform mac, ICryptoTransform cipher)
		{
			// Continuing the count of the replaced codec keeps the MAC sequence unbroken when keys
			// change.
			sequenceNumber = previous.SequenceNumber;
			this.mac = mac;
			macSize = this.mac.HashSize / 8;
			// Block size never drops below 8, so padding always rounds to at least 8 bytes.
			blockSize = Math.Max(8, cipher.InputBlockSize);
			this.cipher = cipher;
		}

		public override uint SequenceNumber
		{
			get { return sequenceNumber; }
		}

		public override int BlockSize
		{
			get { return blockSize; }
		}

		public override int MacSize
		{
			get { return macSize; }
		}

		/// <summary>
		/// The sequence number is advanced before hashing, so the first MAC a codec computes uses
		/// its starting value plus one; in the default unchecked context the uint wraps to zero
		/// after 4294967295. Each packet must pass through here exactly once, since a skipped or
		/// repeated call shifts the count for every later packet.
		/// </summary>
		public byte[] ComputeMac(byte[] data, int offset, int count)
		{
			sequenceNumber++;
			sequenceBytes[0] = (byte)((sequenceNumber >> 24) & 0xff);
			sequenceBytes[1] = (byte)((sequenceNumber >> 16) & 0xff);
			sequenceBytes[2] = (byte)((sequenceNumber >> 8) & 0xff);
			sequenceBytes[3] = (byte)(sequenceNumber & 0xff);
			// Reset drops the previous packet's state so each MAC covers only these sequence bytes
			// and this packet.
			mac.Reset();
			mac.Process(sequenceBytes, 0, 4);
			mac.Process(data, offset, count);
			return mac.GetHash();
		}

		public override void Close()
		{
			mac.Dispose();
			cipher.Dispose();
			base.Close();
		}
	}

	internal class PacketEncoder : EncryptedPacketCodec
	{
		private readonly DeflateCompressor compressor;
		private ICryptoTransform cipher;
		private int blockSize;
		private int macSize;
		private bool compressionEnabled;
		private bool headerWritten;

		/// <summary>
		/// A fresh compressor is created here, but its on/off state carries over from a previous
		/// encoder, so compression stays on across a rekey once enabled.
		/// </summary>
		public PacketEncoder(PacketCodec previous, IHashTransform mac, ICryptoTransform cipher, bool compress) : base(previous, mac, cipher)
		{
			this.cipher = cipher;
			macSize = mac.HashSize / 8;
			blockSize = Math.Max(this.cipher.InputBlockSize, 8);
			if (compress)
			{
				compressor = new DeflateCompressor();
				PacketEncoder previousEncoder = previous as PacketEncoder;
				if (previousEncoder != null) compressionEnabled = previousEncoder.compressionEnabled;
			}
		}

		public override void EnableCompression()
		{
			if (compressor != null) compressionEnabled = true;
		}

		/// <summary>
		/// Encoders only send; the receive-side members throw.
		/// </summary>
		public override int DecryptFirstBlock(byte[] packet)
		{
			throw new NotSupportedException();
		}

		public override int ReadPacketLength(byte[] packet)
		{
			throw new NotSupportedException();
		}

		public override int DecodePacket(byte[] packet, out byte[] payload)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Puts the payload at offset 5, leaving bytes 0 to 4 for the length and padding fields,
		/// then pads, MACs and encrypts the packet in place. It returns the byte count to send, MAC
		/// included, and packet must be large enough for payload, padding and MAC.
		/// </summary>
		public override int EncodePacket(byte[] payload, int length, byte[] packet)
		{
			if (compressionEnabled)
			{
				try
				{
					compressor.MD(payload, 0, length, CompressionFlush.B);
					// Only this compressor's first output gets two fixed bytes in front, hence the
					// extra 2 in length; PacketDecoder skips the same two bytes on its first
					// compressed packet.
					if (!headerWritten)
					{
						packet[5] = 0x78;
						packet[6] = 0x9c;
						length = compressor.ND(packet, 7, packet.Length - 7);
						length += 2;
						headerWritten = true;
					}
					else
					{
						length = compressor.ND(packet, 5, packet.Length - 5);
					}

					// Any state other than CompressionState.A after one output call means the compressed data
					// did not fit in the packet.
					if (compressor.LD != CompressionState.A)
					{
						throw new SshException(SshDisconnectReason.B, "Error while compressing data.",
							new InvalidOperationException("Compressed block size too long."));
					}
				}
				catch (Exception x)
				{
					throw new SshException(SshDisconnectReason.B, "Error while compressing data.", x);
				}
			}
			else
			{
				// Without compression the payload is copied unchanged after the five header bytes.
				Array.Copy(payload, 0, packet, 5, length);
			}

			// Rounds length plus the five header bytes up to a whole block, then adds one more
			// block if fewer than 4 padding bytes remain. With blockSize 16 and length 10, 15
			// bytes round to 16, leaving padding 1, so paddedLength becomes 32 and paddingLength
			// 17.
			int paddedLength = ((length + 5 - 1)/blockSize + 1)*blockSize;
			int paddingLength = paddedLength - length - 5;
			if (paddingLength < 4)
			{
				paddedLength += blockSize;
				paddingLength += blockSize;
			}
			// The length field counts neither itself nor the MAC: 10 + 17 + 1 = 28, and 28 + 4
			// equals paddedLength.
			int packetLength = length + paddingLength + 1;
			// Only three length bytes are filled and byte 0 is forced to zero, so the length must
			// fit in 24 bits.
			if (packetLength > 16777215)
			{
				throw new SshException(SshDisconnectReason.D,
					string.Format("Attempt to send a packet that is too long - {0} bytes.", packetLength));
			}
			packet[0] = 0;
			packet[1] = (byte)((packetLength >> 16) & 255);
			packet[2] = (byte)((packetLength >> 8) & 255);
			packet[3] = (byte)(packetLength & 255);
			packet[4] = (byte)paddingLength;
			Rebex.Helpers.BinaryHelper.FillRandom(packet, length + 5, paddingLength);
			// The MAC is taken over the cleartext and stored after it unencrypted; only
			// paddedLength bytes, a whole number of blocks, are then encrypted.
			byte[] mac = ComputeMac(packet, 0, paddedLength);
			mac.CopyTo(packet, paddedLength);
			cipher.TransformBlock(packet, 0, paddedLength, packet, 0);
			return paddedLength + macSize;
		}

		public override void Close()
		{
			cipher.Dispose();
			base.Close();
		}
	}

	internal class PacketDecoder : EncryptedPacketCodec
	{
		private readonly DeflateDecompressor decompressor;
		/// <summary>
		/// -1 means no header has been read yet; ReadPacketLength sets this and a successful
		/// DecodePacket clears it.
		/// </summary>
		private int payloadLength = -1;
		private int paddingLength;
		private ICryptoTransform cipher;
		private int macSize;
		private int blockSize;
		private bool compressionEnabled;
		private bool headerSkipped;
		/// <summary>
		/// Output buffer handed back by DecodePacket and reused for later packets.
		/// </summary>
		private byte[] buffer = new byte[0];

		public PacketDecoder(PacketCodec previous, IHashTransform mac, ICryptoTransform cipher, bool compress) : base(previous, mac, cipher)
		{
			this.cipher = cipher;
			macSize = mac.HashSize / 8;
			blockSize = Math.Max(this.cipher.InputBlockSize, 8);
			if (compress)
			{
				decompressor = new DeflateDecompressor();
				PacketDecoder previousDecoder = previous as PacketDecoder;
				if (previousDecoder != null) compressionEnabled = previousDecoder.compressionEnabled;
			}
		}

		public override void EnableCompression()
		{
			if (decompressor != null) compressionEnabled = true;
		}

		/// <summary>
		/// Decrypts the first block in place so the length field becomes readable; packet must
		/// already hold blockSize received bytes.
		/// </summary>
		public override int DecryptFirstBlock(byte[] packet)
		{
			if (payloadLength >= 0)
			{
				throw new InvalidOperationException("Invalid decoder state.");
			}
			try
			{
				cipher.TransformBlock(packet, 0, blockSize, packet, 0);
				return blockSize;
			}
			catch (Exception x)
			{
				throw new SshException(SshDisconnectReason.L, "Error while decrypting data.", x);
			}
		}

		/// <summary>
		/// Parses the decrypted first block and returns the total size of the packet including its
		/// MAC, telling the caller how much to read. For packetLength 28 and a 20-byte MAC the
		/// result is 52.
		/// </summary>
		public override int ReadPacketLength(byte[] packet)
		{
			// A nonzero high byte would mean a length of 16777216 or more, beyond what the encoder
			// produces.
			if (packet[0] != 0)
			{
				throw new SshException(SshDisconnectReason.D, "Received invalid packet.");
			}
			int packetLength = packet[1]*65536 + packet[2]*256 + packet[3];
			paddingLength = packet[4];
			if (paddingLength < 4)
			{
				throw new SshException(SshDisconnectReason.D, "Received invalid packet.");
			}
			int length = packetLength - paddingLength - 1;
			if (length < 1)
			{
				throw new SshException(SshDisconnectReason.D, "Received invalid packet.");
			}
			payloadLength = length;
			return packetLength + 4 + macSize;
		}

		/// <summary>
		/// payload is set to the internal buffer, which may be longer than the data and is
		/// overwritten by the next call, so callers must use the returned count and copy anything
		/// they keep.
		/// </summary>
		public override int DecodePacket(byte[] packet, out byte[] payload)
		{
			if (payloadLength < 0)
			{
				throw new InvalidOperationException("Invalid decoder state.");
			}
			// Bytes after the first block: payload 10, padding 17 and blockSize 16 give 32 - 16 =
			// 16; zero for a single-block packet.
			int remaining = payloadLength + paddingLength + 5 - blockSize;
			if (remaining > 0)
			{
				try
				{
					cipher.TransformBlock(packet, blockSize, remaining, packet, blockSize);
				}
				catch (Exception x)
				{
					throw new SshException(SshDisconnectReason.L, "Error while decrypting data.", x);
				}
			}
			bool macInvalid = false;
			// The MAC covers the whole decrypted packet, remaining + blockSize bytes, and the
			// received MAC directly follows it in packet.
			byte[] expectedMac = ComputeMac(packet, 0, remaining + blockSize);
			int i;
			for (i = 0; i < macSize; i++)
			{
				if (expectedMac[i] != packet[remaining + blockSize + i])
				{
					macInvalid = true;
					break;
				}
			}
			if (macInvalid)
			{
				throw new SshException(SshDisconnectReason.L, "Message authentication code is invalid.");
			}
			int length;
			if (!compressionEnabled)
			{
				if (buffer.Length < payloadLength)
				{
					// Rounds up to a multiple of 4096 with headroom: payloadLength 10 gives 8192,
					// and 5000 gives 12288.
					buffer = new byte[(payloadLength + 8191) & ~4095];
				}
				Array.Copy(packet, 5, buffer, 0, payloadLength);
				length = payloadLength;
			}
			else
			{
				try
				{
					length = 0;
					// The first compressed payload skips the two bytes the encoder puts in front
					// of its first output.
					if (!headerSkipped)
					{
						decompressor.MD(packet, 7, payloadLength - 2, CompressionFlush.A);
						headerSkipped = true;
					}
					else
					{
						decompressor.MD(packet, 5, payloadLength, CompressionFlush.A);
					}
					// Adds each returned count to length until the state reads CompressionState.A,
					// enlarging buffer and keeping the bytes collected so far whenever length
					// reaches its size; from 8192 the new size is 12288.
					for (;;)
					{
						length += decompressor.ND(buffer, length, buffer.Length - length);
						if (decompressor.LD == CompressionState.A)
						{
							break;
						}
						if (length == buffer.Length)
						{
							byte[] old = buffer;
							buffer = new byte[(length + 8191) & ~4095];
							Array.Copy(old, 0, buffer, 0, length);
						}
					}
				}
				catch (Exception x)
				{
					throw new SshException(SshDisconnectReason.M, "Error while decompressing data.", x);
				}
			}
			// Only a successful decode clears the state; after an exception payloadLength stays
			// set and DecryptFirstBlock refuses further packets.
			payloadLength = -1;
			payload = buffer;
			return length;
		}

		public override int EncodePacket(byte[] payload, int length, byte[] packet)
		{
			throw new NotSupportedException();
		}

		public override void Close()
		{
			cipher.Dispose();
			base.Close();
		}
	}

	internal class DisconnectMessage : SshMessageBase
	{
		private uint reasonCode;
		private string description;
		private string language;

		public DisconnectMessage(uint reasonCode, string description)
		{
			this.reasonCode = reasonCode;
			// Trailing periods are trimmed, and a null description throws here.
			this.description = description.TrimEnd('.');
			language = "";
		}

		/// <summary>
		/// Parses a received message; any type byte other than 1 is rejected with an SshException.
		/// </summary>
		public DisconnectMessage(byte[] data, int offset, int count, Encoding encoding)
		{
			SshDataReader reader = new SshDataReader(data, offset, count, encoding);
			byte type = reader.Q();
			if (type != 1)
			{
				throw new SshException(SshDisconnectReason.B, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", type));
			}
			reasonCode = reader.T();
			description = reader.Z();
			language = reader.Z();
		}

		public SshDisconnectReason Reason
		{
			get
			{
				// Reason codes outside 1 to 15 map to SshDisconnectReason.A.
				if (reasonCode < 1 || reasonCode > 15)
				{
					return SshDisconnectReason.A;
				}
				return (SshDisconnectReason) reasonCode;
			}
		}

		public string Description
		{
			get { return description; }
		}

		/// <summary>
		/// Writes type byte 1, the reason code, the description and the language tag, in that
		/// order.
		/// </summary>
		public override void TC(SshMessageBuffer A)
		{
			TC(A, 1);
			TC(A, reasonCode);
			TC(A, description);
			TC(A, language);
		}
	}

	internal class IgnoreMessage : SshMessageBase
	{
		private byte[] data;

		public IgnoreMessage(byte[] data)
		{
			this.data = data;
		}

		public IgnoreMessage(byte[] data, int offset, int count, Encoding encoding)
		{
			SshDataReader reader = new SshDataReader(data, offset, count, encoding);
			byte type = reader.Q();
			if (type != 2)
			{
				throw new SshException(SshDisconnectReason.B, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", type));
			}
			this.data = reader.V();
		}

		/// <summary>
		/// Shared instance whose data is a zero-length array rather than null, so TC takes the data
		/// branch for it.
		/// </summary>
		public static readonly IgnoreMessage Empty = new IgnoreMessage(new byte[0]);

		public override void TC(SshMessageBuffer A)
		{
			TC(A, 2);
			// When data is null, a zero uint is written in its place.
			if (data != null)
			{
				TC(A, data, false);
				return;
			}
			TC(A, 0u);
		}
	}

	internal class ServiceAcceptMessage : SshMessageBase
	{
		private string serviceName;

		public ServiceAcceptMessage(string serviceName)
		{
			this.serviceName = serviceName;
		}

		public ServiceAcceptMessage(byte[] data, int offset, int count, Encoding encoding)
		{
			SshDataReader reader = new SshDataReader(data, offset, count, encoding);
			byte type = reader.Q();
			if (type != 6)
			{
				throw new SshException(SshDisconnectReason.B, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", type));
			}
			serviceName = reader.Z();
		}

		/// <summary>
		/// Writes type byte 6 followed by the service name.
		/// </summary>
		public override void TC(SshMessageBuffer A)
		{
			TC(A, 6);
			TC(A, serviceName);
		}
	}

	internal class ServiceRequestMessage : SshMessageBase
	{
		private string serviceName;

		public ServiceRequestMessage(string serviceName)
		{
			this.serviceName = serviceName;
		}

		public ServiceRequestMessage(byte[] data, int offset, int count, Encoding encoding)
		{
			SshDataReader reader = new SshDataReader(data, offset, count, encoding);
			byte type = reader.Q();
			if (type != 5)
			{
				throw new SshException(SshDisconnectReason.B, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", type));
			}
			serviceName = reader.Z();
		}

		/// <summary>
		/// Writes type byte 5 followed by the service name.
		/// </summary>
		public override void TC(SshMessageBuffer A)
		{
			TC(A, 5);
			TC(A, serviceName);
		}
	}

	internal class UnimplementedMessage : SshMessageBase
	{
		private uint sequenceNumber;

		public UnimplementedMessage(uint sequenceNumber)
		{
			this.sequenceNumber = sequenceNumber;
		}

		public UnimplementedMessage(byte[] data, int offset, int count, Encoding encoding)
		{
			SshDataReader reader = new SshDataReader(data, offset, count, encoding);
			byte type = reader.Q();
			if (type != 3)
			{
				throw new SshException(SshDisconnectReason.B, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", type));
			}
			sequenceNumber = reader.T();
		}

		/// <summary>
		/// Writes type byte 3 followed by the stored sequence number.
		/// </summary>
		public override void TC(SshMessageBuffer A)
		{
			TC(A, 3);
			TC(A, sequenceNumber);
		}
	}
}
