namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Reported mouse button, the MouseButtons value shifted right by 20: A none, B left, C right, D middle.
	/// </summary>
	internal enum TerminalMouseButtons
	{
		A = 0,
		B = 1,
		C = 2,
		D = 4
	}
}
