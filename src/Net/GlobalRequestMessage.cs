namespace Rebex.Net
{
	/// <summary>
	/// A global request (RFC 4254 section 4): its name, whether a reply is wanted, then its data.
	/// </summary>
	internal class GlobalRequestMessage
		: SshMessage
	{
		public GlobalRequestMessage(string name, bool wantReply, params object[] data)
			: base(SshMessageType.GlobalRequest, Fields(name, wantReply, data))
		{
		}

		private static object[] Fields(string name, bool wantReply, object[] data)
		{
			object[] fields = new object[data.Length + 2];
			fields[0] = name;
			fields[1] = wantReply;
			data.CopyTo(fields, 2);
			return fields;
		}
	}
}
