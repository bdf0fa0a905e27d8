namespace Rebex.Net
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// The reply to a global request: REQUEST_SUCCESS with its data (the uint fields, such as the
	/// bound port of "tcpip-forward"), or REQUEST_FAILURE.
	/// </summary>
	internal class GlobalRequestReplyMessage
		: SshMessageBase
	{
		private readonly bool success;
		private readonly object[] data;

		public GlobalRequestReplyMessage(byte[] buffer, int offset, int length, Encoding encoding)
		{
			SshDataReader reader = new SshDataReader(buffer, offset, length, encoding);
			byte type = reader.Q();
			if (type != (byte)SshMessageType.RequestSuccess && type != (byte)SshMessageType.RequestFailure)
				throw new SshException(SshDisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", type));
			this.success = type == (byte)SshMessageType.RequestSuccess;
			List<object> values = new List<object>();
			while (reader.Remaining >= 4)
				values.Add(reader.T());
			this.data = values.ToArray();
		}

		public bool Success
		{
			get { return this.success; }
		}

		/// <summary>
		/// The reply's data.
		/// </summary>
		public object[] DE
		{
			get { return this.data; }
		}
	}
}
