/*
 * Names the special keys the terminal handles; because the values match ConsoleKey's, a cast
 * converts between FunctionKey and ConsoleKey in either direction without a lookup table.
 */
namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Special keys; each value equals the ConsoleKey of the same name.
	/// </summary>
	public enum FunctionKey
	{
		Backspace = System.ConsoleKey.Backspace,
		Tab = System.ConsoleKey.Tab,
		Enter = System.ConsoleKey.Enter,
		Escape = System.ConsoleKey.Escape,
		PageUp = System.ConsoleKey.PageUp,
		PageDown = System.ConsoleKey.PageDown,
		End = System.ConsoleKey.End,
		Home = System.ConsoleKey.Home,
		/// <summary>
		/// The four arrows follow ConsoleKey's order and numbering.
		/// </summary>
		LeftArrow = System.ConsoleKey.LeftArrow,
		UpArrow = System.ConsoleKey.UpArrow,
		RightArrow = System.ConsoleKey.RightArrow,
		DownArrow = System.ConsoleKey.DownArrow,
		Insert = System.ConsoleKey.Insert,
		Delete = System.ConsoleKey.Delete,
		/// <summary>
		/// F1 through F12 are consecutive in ConsoleKey, so here too F1 plus 11 gives F12.
		/// </summary>
		F1 = System.ConsoleKey.F1,
		F2 = System.ConsoleKey.F2,
		F3 = System.ConsoleKey.F3,
		F4 = System.ConsoleKey.F4,
		F5 = System.ConsoleKey.F5,
		F6 = System.ConsoleKey.F6,
		F7 = System.ConsoleKey.F7,
		F8 = System.ConsoleKey.F8,
		F9 = System.ConsoleKey.F9,
		F10 = System.ConsoleKey.F10,
		F11 = System.ConsoleKey.F11,
		F12 = System.ConsoleKey.F12
	}
}
