namespace Rebex.Net
{
	using System.IO;
	using System.Text;

	/// <summary>
	/// Growing buffer an SSH message is written into; strings are encoded with the given encoding.
	/// </summary>
	internal class SshMessageBuffer
		: MemoryStream
	{
		private readonly Encoding encoding;

		public SshMessageBuffer(Encoding encoding)
		{
			this.encoding = encoding;
		}

		public Encoding Encoding
		{
			get { return this.encoding; }
		}
	}
}
