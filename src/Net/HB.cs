/*
 * Protects and unprotects TLS/SSL records in place and maps certificate validation results onto
 * TLS acceptance decisions. A RecordProtection subclass takes a buffer that starts with the 5-byte
 * record header, plus its total length. EncryptingProtection appends a MAC, padding and, for TLS
 * 1.1/1.2, an explicit IV, then encrypts. DecryptingProtection reverses those steps and checks the
 * MAC. Both rewrite header bytes 3–4 with the new payload length and advance a 64-bit sequence
 * number held in MacProtection, so records must be processed in the order they are sent or
 * received. TlsDebugEventArgs carries debug event data, and CertificateVerifier supplies
 * ready-made ICertificateVerifier instances.
 */
using System;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Base for per-direction record processing; the record buffer is changed in place and must be
	/// large enough for whatever the subclass appends.
	/// </summary>
	internal abstract class RecordProtection
	{
		/// <summary>
		/// Shared instance used before any cipher is in force: records pass through unchanged.
		/// </summary>
		public static readonly RecordProtection None = new NullProtection();

		/// <summary>
		/// record begins with the 5-byte header; length counts header plus payload; the return
		/// value is the record's new total length, header included.
		/// </summary>
		public abstract int Process(byte[] record, int length);

		public virtual void Close()
		{
		}

		public abstract bool IsStreamCipher { get; }

		public abstract ICryptoTransform Transform { get; }

		/// <summary>
		/// Identity protection: Process returns length untouched, reports a stream cipher so no
		/// block handling applies, and has no transform.
		/// </summary>
		private class NullProtection : RecordProtection
		{
			public override int Process(byte[] record, int length)
			{
				return length;
			}

			public override bool IsStreamCipher
			{
				get
				{
					return true;
				}
			}

			public override ICryptoTransform Transform
			{
				get
				{
					return null;
				}
			}
		}
	}

	/// <summary>
	/// Holds the MAC state and the sequence number that both directions feed into the MAC; each
	/// successful Process advances the number once.
	/// </summary>
	internal abstract class MacProtection : RecordProtection
	{
		private IHashTransform _mac;

		private TlsProtocol _protocol;

		/// <summary>
		/// Big-endian 64-bit counter, starting at zero, that is fed into every MAC.
		/// </summary>
		private byte[] _sequenceNumber = new byte[8];

		public MacProtection(IHashTransform mac, TlsProtocol protocol)
		{
			this._mac = mac;
			this._protocol = protocol;
		}

		public TlsProtocol Protocol
		{
			get
			{
				return this._protocol;
			}
		}

		public byte[] SequenceNumber
		{
			get
			{
				return this._sequenceNumber;
			}
		}

		/// <summary>
		/// Adds one starting from the last byte and carries leftward, e.g. …00 FF becomes …01 00;
		/// all-FF wraps to all zeros.
		/// </summary>
		public void IncrementSequenceNumber()
		{
			for (int i = 7; i >= 0; i--)
			{
				if (this._sequenceNumber[i] < 255)
				{
					this._sequenceNumber[i]++;
					return;
				}
				else
					this._sequenceNumber[i] = 0;
			}

			Array.Clear(this._sequenceNumber, 0, 8);
		}

		/// <summary>
		/// MAC input is the sequence number followed by the record bytes, so the header must
		/// already hold the plaintext length when this is called.
		/// </summary>
		public byte[] ComputeMac(byte[] buffer, int offset, int count)
		{
			this._mac.Reset();
			this._mac.Process(this._sequenceNumber, 0, 8);

			// TLS MACs the whole header, version included; the SSL 3.0 branch MACs the type byte,
			// skips the two version bytes, and then MACs the length bytes and the payload.
			if (this._protocol >= TlsProtocol.TLS10)
			{
				this._mac.Process(buffer, offset, count);
			}
			else
			{
				this._mac.Process(buffer, offset, 1);
				this._mac.Process(buffer, offset + 3, count - 3);
			}

			return this._mac.GetHash();
		}

		/// <summary>
		/// Disposes the MAC; subclasses dispose their cipher first and then call this.
		/// </summary>
		public override void Close()
		{
			this._mac.Dispose();
			base.Close();
		}
	}

	/// <summary>
	/// Outgoing direction: MAC, then pad and encrypt, with a block or stream layout chosen at
	/// construction.
	/// </summary>
	internal class EncryptingProtection : MacProtection
	{
		private ICryptoTransform _transform;
		private bool _isBlockCipher;
		private int _blockSize;

		public EncryptingProtection(IHashTransform mac, ICryptoTransform transform, bool isBlockCipher, TlsProtocol protocol)
			: base(mac, protocol)
		{
			this._transform = transform;
			this._isBlockCipher = isBlockCipher;
			this._blockSize = this._transform.InputBlockSize;
		}

		public override bool IsStreamCipher
		{
			get
			{
				return !this._isBlockCipher;
			}
		}

		public override ICryptoTransform Transform
		{
			get
			{
				return this._transform;
			}
		}

		/// <summary>
		/// The MAC is computed over the record as supplied, before any bytes are added, and is then
		/// written right after the payload.
		/// </summary>
		public override int Process(byte[] record, int length)
		{
			byte[] mac = this.ComputeMac(record, 0, length);
			int padding;
			int count;
			int bytesWritten;
			if (this._isBlockCipher)
			{
				// Pads payload+MAC+length byte up to a block multiple; e.g. 20 payload bytes,
				// 20-byte MAC, block 16: 41 % 16 = 9, so padding = 7 and count = 5+20+20+1+7 = 53,
				// giving 48 encrypted bytes.
				padding = (this._blockSize - (length - 5 + mac.Length + 1) % this._blockSize) % this._blockSize;
				count = length + mac.Length + 1 + padding;
				Array.Copy(mac, 0, record, length, mac.Length);
				switch (this.Protocol)
				{
					// SSL 3.0 uses random padding bytes followed by a single length byte.
					case TlsProtocol.SSL30:
						Helpers.BinaryHelper.FillRandom(record, length + mac.Length, padding);
						record[length + mac.Length + padding] = (byte)padding;
						break;
					// TLS 1.0 writes padding+1 bytes that all equal the padding length, the final
					// one serving as the length byte.
					case TlsProtocol.TLS10:
						for (int i = 0; i <= padding; i++)
						{
							record[length + mac.Length + i] = (byte)padding;
						}
						break;
					// Shifts payload and MAC right by one block and fills the gap with random
					// bytes as the explicit IV; length and count both grow by the block size so
					// the padding lands after the moved data.
					case TlsProtocol.TLS11:
					case TlsProtocol.TLS12:
						Array.Copy(record, 5, record, 5 + this._blockSize, length + mac.Length);
						length += this._blockSize;
						count += this._blockSize;
						Helpers.BinaryHelper.FillRandom(record, 5, this._blockSize);
						for (int i = 0; i <= padding; i++)
						{
							record[length + mac.Length + i] = (byte)padding;
						}
						break;
				}
				// Encrypts everything after the header in place; count - 5 is a whole number of
				// blocks by the padding calculation.
				bytesWritten = this._transform.TransformBlock(record, 5, count - 5, record, 5);
			}
			else
			{
				// Stream ciphers add no padding; the payload and then the MAC go through the
				// transform in order, so the keystream carries on from one call to the next.
				count = length + mac.Length;
				bytesWritten = this._transform.TransformBlock(record, 5, length - 5, record, 5);
				this._transform.TransformBlock(mac, 0, mac.Length, record, length);
			}
			// Header length is the encrypted payload size, big-endian, excluding the 5 header
			// bytes.
			record[3] = (byte)(count - 5 >> 8);
			record[4] = (byte)((count - 5) & 0xFF);
			this.IncrementSequenceNumber();
			return count;
		}

		public override void Close()
		{
			this._transform.Dispose();
			base.Close();
		}
	}

	/// <summary>
	/// Incoming direction: decrypt in place, strip padding and IV, restore the plaintext length,
	/// verify the MAC.
	/// </summary>
	internal class DecryptingProtection : MacProtection
	{
		private ICryptoTransform _transform;
		private int _macSize;
		private bool _isBlockCipher;
		private int _blockSize;

		public DecryptingProtection(IHashTransform mac, ICryptoTransform transform, bool isBlockCipher, TlsProtocol protocol)
			: base(mac, protocol)
		{
			this._transform = transform;
			this._macSize = mac.HashSize / 8;
			this._blockSize = this._transform.InputBlockSize;
			this._isBlockCipher = isBlockCipher;
		}

		public override bool IsStreamCipher
		{
			get
			{
				return !this._isBlockCipher;
			}
		}

		public override ICryptoTransform Transform
		{
			get
			{
				return this._transform;
			}
		}

		/// <summary>
		/// Returns the plaintext record length, header included; any malformed or unauthenticated
		/// record throws TlsException.
		/// </summary>
		public override int Process(byte[] record, int length)
		{
			try
			{
				// Decrypts everything after the header in place; cipher failures are reported as a
				// DecryptionFailed alert.
				this._transform.TransformBlock(record, 5, length - 5, record, 5);
			}
			catch (Exception innerException)
			{
				throw new TlsException(TlsAlertDescription.DecryptionFailed, innerException);
			}
			int dataEnd = length - this._macSize;
			bool invalid = false;
			if (this._isBlockCipher)
			{
				// The final decrypted byte is the padding length; e.g. length 53, MAC 20, last
				// byte 7: dataEnd = 53 - 20 - 8 = 25, leaving 20 payload bytes.
				int paddingLength = (int)record[length - 1];
				dataEnd -= paddingLength + 1;
				if (dataEnd < 5)
				{
					throw new TlsException(TlsAlertDescription.BadRecordMac);
				}
				// From TLS 1.0 on, every padding byte, including the length byte, must equal the
				// padding length; SSL 3.0 padding content is not checked.
				if (this.Protocol >= TlsProtocol.TLS10)
				{
					// A mismatch only sets the flag; the MAC is still computed, so bad padding and
					// a bad MAC end in the same BadRecordMac alert.
					for (int i = dataEnd + this._macSize; i < length; i++)
					{
						if (record[i] != paddingLength)
						{
							invalid = true;
						}
					}
				}
				// TLS 1.1+ records start with an explicit IV block; it is dropped by moving
				// payload and MAC left by one block.
				if (this.Protocol >= TlsProtocol.TLS11)
				{
					dataEnd -= this._blockSize;
					if (dataEnd < 5)
					{
						throw new TlsException(TlsAlertDescription.BadRecordMac);
					}
					Array.Copy(record, 5 + this._blockSize, record, 5, dataEnd - 5 + this._macSize);
				}
			}
			else if (dataEnd < 5)
			{
				// A stream-cipher record shorter than its MAC.
				throw new TlsException(TlsAlertDescription.BadRecordMac);
			}
			// The header must carry the plaintext length before ComputeMac, because the sender
			// MACed the header with that length.
			record[3] = (byte)(dataEnd - 5 >> 8);
			record[4] = (byte)((dataEnd - 5) & 0xFF);
			byte[] expectedMac = this.ComputeMac(record, 0, dataEnd);
			// Compares every MAC byte without stopping early and only records whether any differ.
			for (int j = 0; j < this._macSize; j++)
			{
				if (record[dataEnd + j] != expectedMac[j])
				{
					invalid = true;
				}
			}
			if (invalid)
			{
				throw new TlsException(TlsAlertDescription.BadRecordMac);
			}
			// The sequence number advances only after a record passes, so a rejected record leaves
			// it unchanged.
			this.IncrementSequenceNumber();
			return dataEnd;
		}

		public override void Close()
		{
			this._transform.Dispose();
			base.Close();
		}
	}

	/// <summary>
	/// Provides information about TLS debugging events.
	/// </summary>
	/// <seealso cref="TlsDebugEvent"/>
	public class TlsDebugEventArgs : EventArgs
	{
		private TlsDebugEventType _type;
		private TlsDebugEventSource _source;
		private TlsDebugLevel _level;
		private byte[] _data;

		/// <summary>
		/// Creates an instance of <see cref="TlsDebugEventArgs"/>.
		/// </summary>
		/// <param name="type">Event identifier.</param>
		/// <param name="source">Specifies the originator of the event.</param>
		/// <param name="level">Specifies the importance of the event.</param>
		public TlsDebugEventArgs(TlsDebugEventType type, TlsDebugEventSource source, TlsDebugLevel level)
		{
			this._type = type;
			this._source = source;
			this._level = level;
			this._data = null;
		}

		internal TlsDebugEventArgs(TlsDebugEventType type, TlsDebugEventSource source, TlsDebugLevel level, Fragment fragment)
		{
			this._type = type;
			this._source = source;
			this._level = level;
			this._data = fragment.ToArray();
		}

		/// <summary>
		/// Creates an instance of <see cref="TlsDebugEventArgs"/>.
		/// </summary>
		/// <param name="type">Event identifier.</param>
		/// <param name="source">Specifies the originator of the event.</param>
		/// <param name="level">Specifies the importance of the event.</param>
		/// <param name="buffer">Associated buffer (array of bytes).</param>
		/// <param name="offset">Position in the buffer.</param>
		/// <param name="count">Number of bytes.</param>
		/// <seealso cref="GetRawData"/>
		public TlsDebugEventArgs(TlsDebugEventType type, TlsDebugEventSource source, TlsDebugLevel level, byte[] buffer, int offset, int count)
		{
			this._type = type;
			this._source = source;
			this._level = level;
			this._data = new byte[count];
			Array.Copy(buffer, offset, this._data, 0, count);
		}

		/// <summary>
		/// Gets the <see cref="TlsDebugEventType">TlsDebugEventType</see> value corresponding to this event instance.
		/// </summary>
		public TlsDebugEventType Type
		{
			get
			{
				return this._type;
			}
		}

		/// <summary>
		/// Gets the <see cref="TlsDebugEventGroup">TlsDebugEventGroup</see> value corresponding to this event instance.
		/// </summary>
		public TlsDebugEventGroup Group
		{
			get
			{
				// The group is the upper bits of the event type value, taken by shifting right 16.
				return (TlsDebugEventGroup)((int)this._type >> 16);
			}
		}

		/// <summary>
		/// Gets the <see cref="TlsDebugEventSource">TlsDebugEventSource</see> value corresponding to this event instance.
		/// </summary>
		public TlsDebugEventSource Source
		{
			get
			{
				return this._source;
			}
		}

		/// <summary>
		/// Gets the <see cref="TlsDebugLevel">TlsDebugLevel</see> value corresponding to this event instance.
		/// </summary>
		public TlsDebugLevel Level
		{
			get
			{
				return this._level;
			}
		}

		/// <summary>
		/// Gets associated buffer.
		/// </summary>
		public byte[] GetRawData()
		{
			// Returns the stored array itself, not a copy; it is null when the three-argument
			// constructor was used.
			return this._data;
		}
	}

	/// <summary>
	/// Provides methods to create instances of certificate verifiers.
	/// </summary>
	public abstract class CertificateVerifier
	{
		/// <summary>
		/// Creates a verifier that accepts every certificate on the server.
		/// </summary>
		/// <returns>Instance of a verifier accepting all certificates.</returns>
		public static readonly ICertificateVerifier AcceptAll = new AcceptAllVerifier();

		/// <summary>
		/// Creates a verifier that accepts only certificates trusted by the OS.
		/// </summary>
		/// <returns>Instance of a verifier accepting all certificates trusted by the OS.</returns>
		public static readonly ICertificateVerifier Default = new DefaultVerifier();

		/// <summary>
		/// The private constructor blocks instantiation; only the static verifier instances are
		/// exposed.
		/// </summary>
		private CertificateVerifier()
		{
		}

		/// <summary>
		/// Checks run in a fixed order, so the first matching bit wins; e.g. TimeNotValid together
		/// with CnNotMatch gives Expired. A zero status accepts, and bits matched by no test give
		/// Other.
		/// </summary>
		internal static TlsCertificateAcceptance GetAcceptance(ValidationStatus status)
		{
			if (status == 0)
			{
				return TlsCertificateAcceptance.Accept;
			}
			if ((status & ValidationStatus.TimeNotValid) != 0)
			{
				return TlsCertificateAcceptance.Expired;
			}
			if ((status & ValidationStatus.Revoked) != 0)
			{
				return TlsCertificateAcceptance.Revoked;
			}
			if ((status & (ValidationStatus.RootNotTrusted | ValidationStatus.IncompleteChain | ValidationStatus.UnknownCa)) != 0)
			{
				return TlsCertificateAcceptance.UnknownAuthority;
			}
			if ((status & (ValidationStatus.UnknownError | ValidationStatus.Malformed)) != 0)
			{
				return TlsCertificateAcceptance.Other;
			}
			if ((status & ValidationStatus.CnNotMatch) != 0)
			{
				return TlsCertificateAcceptance.CommonNameMismatch;
			}
			if ((status & (ValidationStatus.UnknownRev | ValidationStatus.OfflineRev)) != 0)
			{
				return TlsCertificateAcceptance.RevocationCheckFailed;
			}
			return TlsCertificateAcceptance.Other;
		}

		private class AcceptAllVerifier : ICertificateVerifier
		{
			public TlsCertificateAcceptance Verify(TlsSocket socket, string commonName, Security.Certificates.CertificateChain certificateChain)
			{
				return TlsCertificateAcceptance.Accept;
			}
		}

		private class DefaultVerifier : ICertificateVerifier
		{
			public TlsCertificateAcceptance Verify(TlsSocket socket, string commonName, Security.Certificates.CertificateChain certificateChain)
			{
				// When this socket is the server, the certificate comes from the client, so null
				// is passed instead of a name to match.
				if (socket.Parameters.Entity == TlsConnectionEnd.Server)
				{
					commonName = null;
				}
				var result = certificateChain.Validate(commonName, ValidationOptions.None);
				if (result.Valid)
				{
					return TlsCertificateAcceptance.Accept;
				}
				ILogWriter logWriter = socket.LogWriter;
				// Failures are logged only when a log writer exists and its level admits Info; the
				// socket's hash code identifies the connection in the log.
				if (logWriter != null && logWriter.Level <= LogLevel.Info)
				{
					logWriter.Write(LogLevel.Info, typeof(TlsSocket), socket.GetHashCode(), "TLS",
						string.Format("Certificate verification status: {0} ({1})", result.Status, result.ErrorCode));
				}
				return CertificateVerifier.GetAcceptance(result.Status);
			}
		}
	}
}
