using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Contains methods to detect prompt in terminal.
	/// </summary>
	internal static class PromptDetection
	{
		/// <summary>
		/// User name or host name in prompt.
		/// </summary>
		static readonly Regex userAtHostRegex;
		/// <summary>
		/// Initializes static members of <see cref="PromptDetection"/> class.
		/// </summary>
		static PromptDetection()
		{
			var pattern = new List<string>();
			// The VAR group captures the changing part of the prompt, such as the working
			// directory; everything around it is kept as literal text.
			pattern.Add(@"[^@]+@[^:]+:(?<VAR>.*)[$#>] ?"/*user@host:path>*/);
			pattern.Add(@"[^@]+@[^ ]+\ (?<VAR>.*)[$#>] ?"/*user@host path>*/);
			userAtHostRegex = new Regex(MergePatterns(pattern));
		}
		/// <summary>
		/// Merges patterns into one big pattern, which covers all.
		/// </summary>
		/// <param name="patterns">List of patterns to merge.</param>
		/// <returns>Returns merged patterns separated by any match expresion (|).</returns>
		private static string MergePatterns(List<string> patterns)
		{
			var builder = new StringBuilder();
			for (int i = 0; i < patterns.Count; i++)
			{
				if (i > 0)
					builder.Append('|');
				builder.Append(String.Format("({0})", patterns[i]));
			}
			// The whole set of alternatives is anchored at the end, so a prompt is recognised only
			// at the end of the text.
			return String.Format("({0})$", builder.ToString());
		}
		/// <summary>
		/// Guesses the prompt command.
		/// </summary>
		/// <param name="commandPrompt">Prompt from the terminal.</param>
		/// <returns>Returns prompt pattern.</returns>
		public static string GuessPrompt(string commandPrompt)
		{
			var userHostMatch = PromptDetection.userAtHostRegex.Match(commandPrompt);
			var group = userHostMatch.Groups["VAR"];

			if (userHostMatch.Success && group.Success)
			{
				// The prefix runs up to VAR and the suffix starts after it. For "me@box:~/src$ "
				// this gives "me@box:" and "$ ", and any directory then matches.
				var firstPattern = commandPrompt.Substring(0, group.Index);
				var secondPattern = commandPrompt.Substring(group.Index + group.Length);

				return String.Format("regex:{0}.*{1}", Regex.Escape(firstPattern), Regex.Escape(secondPattern));
			}

			// When the text has no user@host form, the exact prompt text becomes a literal string
			// pattern.
			return "string:" + commandPrompt;
		}
	}
}
