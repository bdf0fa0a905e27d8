namespace Rebex.Net
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// The reply to a global request: REQUEST_SUCCESS with its data (the uint fields, such as the
	/// bound port of "tcpip-forward"), or REQUEST_FAILURE.
	/// </summary>
	internal class ZFB
		: NDB
	{
		private readonly bool success;
		private readonly object[] data;

		public ZFB(byte[] buffer, int offset, int length, Encoding encoding)
		{
			LDB reader = new LDB(buffer, offset, length, encoding);
			byte type = reader.Q();
			if (type != (byte)AFB.RequestSuccess && type != (byte)AFB.RequestFailure)
				throw new SshException(MGB.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", type));
			this.success = type == (byte)AFB.RequestSuccess;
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
