/*
 * Internal contract for a terminal screen buffer. It exposes a settable cursor position, the
 * current text attributes and line attributes, and a scroll region with dimensions. Its operations
 * write characters, clear or copy rectangular areas, run screen commands, set the cursor style,
 * and pass action requests on.
 */
namespace Rebex.TerminalEmulation
{
	internal interface IScreenBuffer
	{
		CharacterAttributes Attributes { get; }

		int CursorLeft { get; set; }

		int CursorTop { get; set; }

		ConsoleUnderline Underline { get; set; }

		TextIntensity Intensity { get; set; }

		CharacterSet Charset { get; set; }

		bool Blinking { get; set; }

		bool Inverse { get; set; }

		LineAttributes LineAttributes { get; set; }

		int Columns { get; }

		int Rows { get; }

		int ScrollTop { get; }

		int ScrollBottom { get; }

		int BufferHeight { get; }

		int ScrollOffset { get; }

		int TabWidth { get; }

		void MoveCursor(int column, int row);

		void SetScrollRegion(int top, int bottom);

		void WriteChar(char value);

		void ClearArea(int left, int top, int right, int bottom);

		void CopyArea(int left, int top, int right, int bottom, int targetLeft, int targetTop);

		void Execute(ScreenCommand command);

		void SetAttributes(CharacterAttributes attributes, bool apply);

		void RequestAction(ActionRequestEventArgs e);

		void SetCursorStyle(CursorStyle style);
	}
}
