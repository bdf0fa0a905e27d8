namespace Rebex.Net
{
	using System;
	using System.Text;

	/// <summary>
	/// Reads the SSH data types (RFC 4251 section 5) from a received payload, in order.
	/// </summary>
	internal class SshDataReader
	{
		private readonly byte[] data;
		private readonly int end;
		private readonly Encoding encoding;
		private int position;

		public SshDataReader(byte[] data, int offset, int length, Encoding encoding)
		{
			this.data = data;
			this.position = offset;
			this.end = offset + length;
			this.encoding = encoding;
		}

		/// <summary>
		/// Bytes left to read.
		/// </summary>
		public int Remaining
		{
			get { return this.end - this.position; }
		}

		private void Need(int count)
		{
			if (count < 0 || count > this.end - this.position)
				throw new SshException(SshDisconnectReason.ProtocolError, "Received invalid packet.");
		}

		public byte Q()
		{
			Need(1);
			return this.data[this.position++];
		}

		public uint T()
		{
			Need(4);
			uint value = (uint)(this.data[this.position] << 24 | this.data[this.position + 1] << 16 | this.data[this.position + 2] << 8 | this.data[this.position + 3]);
			this.position += 4;
			return value;
		}

		public bool R()
		{
			return Q() != 0;
		}

		/// <summary>
		/// Reads a string's bytes (length first).
		/// </summary>
		public byte[] V()
		{
			uint length = T();
			if (length > int.MaxValue)
				throw new SshException(SshDisconnectReason.ProtocolError, "Received invalid packet.");
			return V((int)length);
		}

		/// <summary>
		/// Reads count raw bytes.
		/// </summary>
		public byte[] V(int count)
		{
			Need(count);
			byte[] value = new byte[count];
			Array.Copy(this.data, this.position, value, 0, count);
			this.position += count;
			return value;
		}

		public string Z()
		{
			byte[] value = V();
			return this.encoding.GetString(value, 0, value.Length);
		}

		/// <summary>
		/// Reads a name-list; an empty string gives an empty array.
		/// </summary>
		public string[] AB()
		{
			string value = Z();
			if (value.Length == 0)
				return new string[0];
			return value.Split(',');
		}
	}
}
