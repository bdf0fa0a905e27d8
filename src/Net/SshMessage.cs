namespace Rebex.Net
{
	using System;

	/// <summary>
	/// An outgoing message of the user authentication and connection protocols (RFC 4252, RFC
	/// 4254): its type, then its fields, each written by its .NET type (string, uint, bool, byte,
	/// byte[] as a string, string[] as a name-list).
	/// </summary>
	internal class SshMessage
		: SshMessageBase
	{
		private readonly SshMessageType type;
		private readonly object[] fields;

		public SshMessage(SshMessageType type, params object[] fields)
		{
			this.type = type;
			this.fields = fields;
		}

		public SshMessageType Type
		{
			get { return this.type; }
		}

		public override void TC(SshMessageBuffer buf)
		{
			TC(buf, (byte)this.type);
			foreach (object field in this.fields)
			{
				if (field is string)
					TC(buf, (string)field);
				else if (field is uint)
					TC(buf, (uint)field);
				else if (field is int)
					TC(buf, (uint)(int)field);
				else if (field is bool)
					TC(buf, (bool)field);
				else if (field is byte)
					TC(buf, (byte)field);
				else if (field is byte[])
					TC(buf, (byte[])field, false);
				else if (field is string[])
					TC(buf, (string[])field);
				else
					throw new ArgumentException("Unsupported field type.");
			}
		}
	}
}
