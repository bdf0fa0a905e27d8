namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// A terminal with a screen and scripting.
	/// </summary>
	internal interface ITerminal
	{
		bool IsDisposed { get; }

		TerminalScreen Screen { get; }

		Scripting Scripting { get; }
	}
}
