namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// A console that mirrors the terminal screen.
	/// </summary>
	internal interface IScreen
	{
		void Resize(int columns, int rows);

		/// <summary>Sets the palette indexes used by the following calls.</summary>
		void SetColor(int foreColor, int backColor);

		void Clear(int x, int y, int width, int height);

		void Copy(int sourceX, int sourceY, int targetX, int targetY, int width, int height);

		/// <summary>Scrolls the whole screen up by lines.</summary>
		void Scroll(int lines);

		void Write(int x, int y, string text);

		void SetCursorPosition(int x, int y, bool visible);
	}
}
