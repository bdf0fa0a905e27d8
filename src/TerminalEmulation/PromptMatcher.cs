namespace Rebex.TerminalEmulation
{
	using System;

	/// <summary>
	/// Searches terminal output for known prompts.
	/// </summary>
	internal class PromptMatcher
	{
		private readonly string[] prompts;
		private readonly ControlSequenceFilter filter;

		/// <summary>
		/// Copies the array so later changes to the caller's array do not affect matching.
		/// </summary>
		private PromptMatcher(TerminalOptions terminalOptions, string[] prompts)
		{
			filter = new ControlSequenceFilter(terminalOptions);
			this.prompts = new string[prompts.Length];

			for (int i = 0; i < this.prompts.Length; i++)
			{
				string inputtedPrompt = prompts[i];
				this.prompts[i] = inputtedPrompt;
			}
		}

		/// <summary>
		/// Creates new matcher for pattern search.
		/// </summary>
		public static PromptMatcher Create(TerminalOptions terminalOptions, string[] prompts)
		{
			// Callers get null instead of a matcher when there are no prompts.
			if (prompts == null || prompts.Length <= 0)
				return null;
			return new PromptMatcher(terminalOptions, prompts);
		}

		/// <summary>
		/// Filters the terminal - comparison
		/// </summary>
		public bool IsMatch(string terminalBuffer)
		{
			for (int i = 0; i < prompts.Length; i++)
			{
				string prompt = prompts[i];

				// Only the last occurrence of each prompt is checked, so an earlier match followed
				// by other output does not count.
				int lastIndexOfPrompt = terminalBuffer.LastIndexOf(prompt);
				if (lastIndexOfPrompt >= 0 && IsTerminalOutput(terminalBuffer, lastIndexOfPrompt + prompt.Length)) return true;
			}
			
			return false;
		}

		private bool IsTerminalOutput(string afterPrompt, int i)
		{
			// The filter is reset before each scan so no state carries over from an earlier check.
			this.filter.QC();
			while (i < afterPrompt.Length)
			{
				if (afterPrompt[i] == '\r' || afterPrompt[i] == '\n') //EOL accepted
				{
					i += 1;
					continue;
				}
			    // A match needs every non-EOL character after the prompt to pass the filter.
			    if (!this.filter.RC(afterPrompt[i])) return false; //Only characters which might be written to terminal
				i += 1;
			}
		    return true; //Full match - everything after prompt is matched
		}
	}
}
