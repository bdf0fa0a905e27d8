using System.Globalization;
using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Entries written between the received data of a terminal log. Each is an APC string
	/// (ESC _ ... ESC \), which a terminal replaying the log skips.
	/// </summary>
	internal static class TerminalLogEntries
	{
		/// <summary>
		/// Starts the screen resolution entry.
		/// </summary>
		public const string C = "\u001b_resolution=";

		/// <summary>
		/// Ends an entry.
		/// </summary>
		public const string D = "\u001b\\";

		/// <summary>
		/// Time elapsed since the previous received data, in milliseconds.
		/// </summary>
		public static string A(int milliseconds)
		{
			return "\u001b_delay=" + milliseconds.ToString(CultureInfo.InvariantCulture) + D;
		}

		/// <summary>
		/// Encoding of the data that follows.
		/// </summary>
		public static string B(Encoding encoding)
		{
			return "\u001b_encoding=" + encoding.WebName + D;
		}
	}
}
