/*
 * Internal text selection states; a default value reads None.
 */
namespace Rebex.TerminalEmulation
{
	internal enum SelectionState
	{
		None = 0,
		Selecting = 1,
		Selected = 2
	}
}
