using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// What a shell channel was opened for.
	/// </summary>
	[Flags]
	public enum ShellChannelOptions
	{
		None = 0,
		Shell = 1,
		Terminal = 2,
		RemoteExecute = 4,
		AwaitingPrompt = 8
	}
}
