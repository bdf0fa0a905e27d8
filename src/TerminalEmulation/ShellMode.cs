namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// How a Shell finds the end of a command's output.
	/// </summary>
	public enum ShellMode
	{
		/// <summary>
		/// A terminal is requested and the output ends at the shell's prompt.
		/// </summary>
		Prompt,

		/// <summary>
		/// No terminal: the remote shell is a known Unix-like one that takes commands as they come.
		/// </summary>
		WellKnownShell,
	}
}
