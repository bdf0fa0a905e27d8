namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Screen operations called by the escape-sequence parser.
	/// </summary>
	internal interface IScreenOperations
	{
		/// <summary>Active buffer (primary or alternate).</summary>
		ScreenBufferMode BG { get; }

		/// <summary>Palette index of the foreground colour; 16 and above are allowed.</summary>
		int CG { get; set; }

		/// <summary>Palette index of the background colour; 16 and above are allowed.</summary>
		int DG { get; set; }

		ConsoleUnderline EG { get; set; }

		TextIntensity FG { get; set; }

		TextBlink GG { get; set; }

		/// <summary>Italic.</summary>
		bool HG { get; set; }

		/// <summary>Cursor visible.</summary>
		bool IG { get; set; }

		/// <summary>Mouse tracking mode.</summary>
		MouseTrackingMode JG { get; set; }

		/// <summary>Columns.</summary>
		int KG { get; }

		/// <summary>Rows.</summary>
		int LG { get; }

		/// <summary>Cursor column; equals the column count while a wrap is pending.</summary>
		int MG { get; }

		/// <summary>Cursor column clamped to the last column.</summary>
		int NG { get; }

		/// <summary>Cursor row.</summary>
		int OG { get; }

		/// <summary>First row of the scroll region (inclusive).</summary>
		int PG { get; }

		/// <summary>Last row of the scroll region (inclusive).</summary>
		int QG { get; }

		/// <summary>Sets the scroll region from top to bottom, both inclusive.</summary>
		void RG(int top, int bottom);

		/// <summary>Moves the cursor.</summary>
		void SG(int x, int y);

		/// <summary>Writes a character at the cursor.</summary>
		void TG(char character);

		/// <summary>Clears an area.</summary>
		void UG(int x, int y, int width, int height);

		/// <summary>Copies an area.</summary>
		void VG(int sourceX, int sourceY, int width, int height, int targetX, int targetY);

		/// <summary>Erases the screen.</summary>
		void WG(ScreenEraseMode mode);

		/// <summary>Switches between the primary and alternate buffer.</summary>
		void XG(ScreenBufferMode mode, bool clear);

		/// <summary>Hands an action request to the host.</summary>
		void YG(ActionRequestEventArgs args);

		/// <summary>Tab stops and the screen alignment test.</summary>
		void ZG(LWB feature);
	}
}
