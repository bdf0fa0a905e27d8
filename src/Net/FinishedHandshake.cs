using System;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a message that is the first one protected under the just-negotiated algorithms, keys, and secrets.
	/// </summary>
	internal class FinishedHandshake : HandshakeMessage
	{
		private byte[] verifyData;

		/// <summary>
		/// Total expected length (in bytes) including header.
		/// </summary>
		public override int Length { get { return 4 + this.verifyData.Length; } }


		/// <summary>
		/// Initializes a new instance of the FinishedHandshake class.
		/// </summary>
		/// <param name="buffer">Buffer containing the message.</param>
		/// <param name="index">Start index in buffer.</param>
		/// <param name="length">Length of the message, including header.</param>
		public FinishedHandshake(byte[] buffer, int index, int length)
			: base(TlsHandshakeType.Finished)
		{
			// At least one byte of verify data must follow the four-byte header.
			if (length < 5)
				throw new TlsException(TlsAlertDescription.DecodeError, "Invalid Finished verify data.");
			// For example, a length of 16 leaves 12 bytes of verify data.
			this.verifyData = new byte[length - 4];
			Array.Copy(buffer, index + 4, this.verifyData, 0, length - 4);
		}

		/// <summary>
		/// Initializes a new instance of the FinishedHandshake class.
		/// </summary>
		/// <param name="verifyData">Verify data provided by TLS protocol.</param>
		public FinishedHandshake(byte[] verifyData)
			: base(TlsHandshakeType.Finished)
		{
			// Stored by reference, not copied, so VerifyData returns this same array.
			this.verifyData = verifyData;
		}

		/// <summary>
		/// Writes message to buffer.
		/// </summary>
		/// <param name="buffer">Byte array (buffer) in which message should be stored.</param>
		/// <param name="index">Start index.</param>
		public override void Write(byte[] buffer, int index)
		{
			base.Write(buffer, index);
			// Verify data follows the four-byte header written by the base class.
			this.verifyData.CopyTo(buffer, index + 4);
		}

		/// <summary>
		/// VerifyData for this Finished message.
		/// </summary>
		public byte[] VerifyData { get { return this.verifyData; } }
	}
}
