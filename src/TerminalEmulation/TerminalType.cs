namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Terminal whose keyboard is emulated.
	/// </summary>
	public enum TerminalType
	{
		Default,
		VT52,
		Wyse60
	}
}
