using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Chooses how received bytes are decoded.
	/// </summary>
	internal static class DecodingModeSelector
	{
		/// <summary>
		/// Returns the decoding mode of the encoding. For a single-byte encoding the first 256
		/// entries of table receive the character of each byte value.
		/// </summary>
		internal static DecodingMode Q(Encoding encoding, char[] table)
		{
			if (encoding.CodePage == 65001)
				return DecodingMode.B;
			if (!encoding.IsSingleByte)
				return DecodingMode.C;
			byte[] bytes = new byte[256];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = (byte)i;
			encoding.GetChars(bytes, 0, bytes.Length, table, 0);
			return DecodingMode.A;
		}
	}
}
