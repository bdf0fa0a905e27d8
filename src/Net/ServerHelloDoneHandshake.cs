using System;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a message that ends the server's part of the hello exchange; it has no body.
	/// </summary>
	internal class ServerHelloDoneHandshake : HandshakeMessage
	{
		/// <summary>
		/// The message has no body, so the received buffer, index and length are never read; only
		/// the type is recorded.
		/// </summary>
		public ServerHelloDoneHandshake(byte[] buffer, int index, int length)
			: base(TlsHandshakeType.ServerHelloDone)
		{
		}

		public ServerHelloDoneHandshake()
			: base(TlsHandshakeType.ServerHelloDone)
		{
		}

		/// <summary>
		/// Total expected length (in bytes) including header.
		/// </summary>
		public override int Length { get { return 4; } }

		/// <summary>
		/// Writes message to buffer.
		/// </summary>
		/// <param name="buffer">Byte array (buffer) in which message should be stored.</param>
		/// <param name="index">Start index.</param>
		public override void Write(byte[] buffer, int index)
		{
			// Only the four-byte header is written, matching the fixed Length of 4.
			base.Write(buffer, index);
		}
	}
}
