using System.Text;
using System.Text.RegularExpressions;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Turns wildcard masks into regular expressions: '*' stands for any run of characters, '?' for one character.
	/// </summary>
	internal static class WildcardMask
	{
		/// <summary>
		/// Converts a mask to a regular expression.
		/// </summary>
		/// <param name="mask">The mask; characters other than '*' and '?' match themselves.</param>
		/// <param name="caseSensitive">Whether letters must match in case.</param>
		/// <param name="wholeText">Whether the mask must cover the whole text rather than a part of it.</param>
		/// <param name="stopAtSeparators">Whether the wildcards do not match path separators ('/' and '\').</param>
		public static Regex MaskToRegex(string mask, bool caseSensitive, bool wholeText, bool stopAtSeparators)
		{
			string any = stopAtSeparators ? @"[^/\\]" : ".";
			StringBuilder pattern = new StringBuilder();
			if (wholeText)
				pattern.Append('^');

			foreach (char ch in mask)
			{
				if (ch == '*')
					pattern.Append(any).Append('*');
				else if (ch == '?')
					pattern.Append(any);
				else
					pattern.Append(Regex.Escape(ch.ToString()));
			}

			if (wholeText)
				pattern.Append('$');

			RegexOptions options = RegexOptions.Singleline;
			if (!caseSensitive)
				options |= RegexOptions.IgnoreCase;
			return new Regex(pattern.ToString(), options);
		}
	}
}
