using System;
using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Gives access to the terminal screen: the cursor, the size, its text, and local writes.
	/// </summary>
	public class TerminalScreen
	{
		private readonly IScreenModel screen;
		private readonly TerminalConsole console;
		private TerminalOptions options;

		/// <summary>
		/// console is the screen processor that the received data goes through (the input pump's U).
		/// </summary>
		internal TerminalScreen(IScreenModel screen, TerminalConsole console)
		{
			if (screen == null)
				throw new ArgumentNullException("screen");
			this.screen = screen;
			this.console = console;
		}

		internal void ApplyOptions(TerminalOptions options)
		{
			this.options = options;
		}

		/// <summary>
		/// Gets the cursor column.
		/// </summary>
		public int CursorLeft
		{
			get { return screen.NG; }
		}

		/// <summary>
		/// Gets the cursor row.
		/// </summary>
		public int CursorTop
		{
			get { return screen.OG; }
		}

		/// <summary>
		/// Gets the number of columns.
		/// </summary>
		public int Columns
		{
			get { return screen.KG; }
		}

		/// <summary>
		/// Gets the number of rows.
		/// </summary>
		public int Rows
		{
			get { return screen.LG; }
		}

		/// <summary>
		/// Writes text at the cursor, as if received. The newline sequence of the options (what
		/// Enter sends) and CR LF are each shown as one line break.
		/// </summary>
		public void Write(string text)
		{
			if (text == null)
				throw new ArgumentNullException("text");
			string newLine = options != null ? options.OB() : null;
			if (!string.IsNullOrEmpty(newLine) && newLine != "\r\n")
				text = text.Replace("\r\n", newLine).Replace(newLine, "\r\n");
			lock (screen.PI)
			{
				screen.YI();
				try
				{
					screen.TG(text);
				}
				finally
				{
					screen.ZI();
				}
			}
		}

		/// <summary>
		/// Writes text and a line break at the cursor.
		/// </summary>
		public void WriteLine(string text)
		{
			Write(text + "\r\n");
		}

		/// <summary>
		/// Returns the text of height rows from row, each width characters from column (padded
		/// with spaces).
		/// </summary>
		public string[] GetRegionText(int column, int row, int width, int height)
		{
			if (column < 0 || width < 0 || column + width > screen.KG)
				throw ExceptionTools.CreateArgumentOutOfRangeException("width", width, "Region exceeds the console width.");
			if (row < 0 || height < 0 || row + height > screen.LG)
				throw ExceptionTools.CreateArgumentOutOfRangeException("height", height, "Region exceeds the console height.");
			string[] lines = new string[height];
			StringBuilder builder = new StringBuilder();
			lock (screen.PI)
			{
				for (int i = 0; i < height; i++)
				{
					builder.Length = 0;
					screen.TI(row + i, column, width, builder);
					lines[i] = builder.ToString(0, width);
				}
			}
			return lines;
		}
	}
}
