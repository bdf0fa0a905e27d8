namespace Rebex.Net
{
	using System;
	using System.Text;

	/// <summary>
	/// Base of the SSH messages: each writes its payload, type byte first, into an SshMessageBuffer; the static
	/// helpers write the SSH data types (RFC 4251 section 5).
	/// </summary>
	internal class SshMessageBase
	{
		/// <summary>
		/// Writes the message; messages that are only received cannot be written.
		/// </summary>
		public virtual void TC(SshMessageBuffer buf)
		{
			throw new NotSupportedException("This message is only received.");
		}

		/// <summary>
		/// Returns the payload of this message as written by TC.
		/// </summary>
		public byte[] ToArray(Encoding encoding)
		{
			SshMessageBuffer buf = new SshMessageBuffer(encoding);
			TC(buf);
			return buf.ToArray();
		}

		protected static void TC(SshMessageBuffer buf, byte value)
		{
			buf.WriteByte(value);
		}

		protected static void TC(SshMessageBuffer buf, uint value)
		{
			buf.WriteByte((byte)(value >> 24));
			buf.WriteByte((byte)(value >> 16));
			buf.WriteByte((byte)(value >> 8));
			buf.WriteByte((byte)value);
		}

		protected static void TC(SshMessageBuffer buf, bool value)
		{
			buf.WriteByte(value ? (byte)1 : (byte)0);
		}

		protected static void TC(SshMessageBuffer buf, string value)
		{
			TC(buf, buf.Encoding.GetBytes(value), false);
		}

		/// <summary>
		/// Writes a name-list: the names joined by commas, as one string.
		/// </summary>
		protected static void TC(SshMessageBuffer buf, string[] value)
		{
			TC(buf, String.Join(",", value));
		}

		/// <summary>
		/// Writes the bytes as they are when raw is set, otherwise as a string (length first).
		/// </summary>
		protected static void TC(SshMessageBuffer buf, byte[] data, bool raw)
		{
			if (!raw)
				TC(buf, (uint)data.Length);
			buf.Write(data, 0, data.Length);
		}
	}
}
