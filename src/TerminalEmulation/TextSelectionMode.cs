namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Standard selects running text, Block a rectangle.
	/// </summary>
	public enum TextSelectionMode
	{
		Standard,
		Block
	}
}
