using System.Text;

namespace Rebex
{
	/// <summary>
	/// The text encodings the libraries use.
	/// </summary>
	internal static class EncodingTools
	{
		public static Encoding Default
		{
			get { return Encoding.Default; }
		}

		public static Encoding ASCII
		{
			get { return Encoding.ASCII; }
		}

		public static Encoding GetEncoding(string name)
		{
			return Encoding.GetEncoding(name);
		}
	}
}
