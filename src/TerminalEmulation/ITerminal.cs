namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// A terminal with a screen and scripting.
	/// </summary>
	public interface ITerminal
	{
		bool IsDisposed { get; }

		TerminalScreen Screen { get; }

		Scripting Scripting { get; }
	}
}
