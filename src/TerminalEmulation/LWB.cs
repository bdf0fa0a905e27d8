namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Screen features: A alignment test (fill with E), B remove the tab stop at the cursor, C clear all tab stops, D set a tab stop at the cursor.
	/// </summary>
	internal enum LWB
	{
		A,
		B,
		C,
		D
	}
}
