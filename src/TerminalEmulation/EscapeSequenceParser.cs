/*
 * Turns host output into IScreenOperations calls one character at a time through KE, keeping a
 * partly read sequence in the state and parameter fields between calls, so characters must arrive
 * in order. C0 controls and ESC are caught before the state switch; ESC finals go to Escape or
 * Vt52 and CSI finals to Dispatch, which calls SetMode, SelectGraphicRendition and the erase,
 * scroll and shift helpers. Replies to status and identification requests go out through the
 * IChannelWriter. Foreground, background and inverse are held here and pushed by ApplyColors, and
 * one DECSC slot saves them with the cursor, the attributes and the charset state.
 */
using System;
using System.Globalization;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Escape-sequence parser for VT100/xterm output (and VT52 mode). Control characters and
	/// sequences become screen operations; printable characters are written at the cursor.
	/// </summary>
	internal class EscapeSequenceParser : ITerminalParser
	{
		/// <summary>
		/// DEC special graphics for the characters 0x5F to 0x7E.
		/// </summary>
		const string SpecialGraphics = " \u25c6\u2592\u2409\u240c\u240d\u240a\u00b0\u00b1\u2424\u240b\u2518\u2510\u250c\u2514\u253c\u23ba\u23bb\u2500\u23bc\u23bd\u251c\u2524\u2534\u252c\u2502\u2264\u2265\u03c0\u2260\u00a3\u00b7";

		/// <summary>
		/// Charset waits for the final of ESC ( ) * +, Skip swallows the one character after ESC #,
		/// ESC % or ESC space, and Vt52Y collects the two position characters of VT52 ESC Y.
		/// </summary>
		enum State { Ground, Escape, Charset, Skip, Csi, String, StringEscape, Vt52Y }

		readonly IScreenOperations screen;
		readonly IChannelWriter replies;
		TerminalOptions options;
		State state;
		/// <summary>
		/// Set from HE or by DECRST 2, and cleared by VT52 ESC &lt;; while it is set, ESC finals go
		/// to Vt52 and characters 0x80 to 0x9F are printed as text.
		/// </summary>
		bool vt52;
		int vt52Row;

		/// <summary>
		/// CSI parameters; Csi caps each one at 9999 and adds no slots past 16.
		/// </summary>
		readonly int[] args = new int[16];
		/// <summary>
		/// Stays 0 until a digit or separator arrives, so a bare CSI H has no parameters and Arg
		/// supplies every default.
		/// </summary>
		int argCount;
		char prefix;
		char intermediate;

		// G0..G3 designated as special graphics; shift is the set invoked by SO/SI.
		readonly bool[] graphics = new bool[4];
		int charsetSlot;
		int shift;

		// Colours as the host set them; inverse swaps them on the screen.
		int fore = 7;
		int back;
		bool inverse;

		// Saved by DECSC.
		int savedX, savedY, savedFore = 7, savedBack, savedShift;
		bool savedInverse, savedItalic;
		TextIntensity savedIntensity;
		ConsoleUnderline savedUnderline;
		TextBlink savedBlink;
		bool[] savedGraphics = new bool[4];

		/// <summary>
		/// options stays null until HE is set, and until then SetMode skips the cursor-key and
		/// autowrap modes.
		/// </summary>
		public EscapeSequenceParser(IScreenOperations screen, IChannelWriter replies)
		{
			this.screen = screen;
			this.replies = replies;
		}

		public bool IE
		{
			get { return state != State.Ground; }
		}

		public string JE
		{
			get { return TerminalLogEntries.C + NE + TerminalLogEntries.D; }
		}

		public TerminalOptions HE
		{
			set
			{
				options = value;
				vt52 = value != null && (value.TerminalType == TerminalType.VT52 || value.IsVT52KeyMode);
			}
		}

		/// <summary>
		/// Screen resolution as columns x rows.
		/// </summary>
		public string NE
		{
			get { return string.Format(CultureInfo.InvariantCulture, "{0}x{1}", screen.KG, screen.LG); }
		}

		/// <summary>
		/// The checks run in a fixed order. String states come first, so control characters inside
		/// OSC or DCS are swallowed. C0 controls come next and act even in the middle of a CSI
		/// without ending it, so CSI 1 LF 2 A handles the LF and still reads the parameter as 12.
		/// </summary>
		public void KE(char c)
		{
			if (state == State.String || state == State.StringEscape)
			{
				// OSC, DCS, APC, PM and SOS strings are skipped up to BEL or ST. An ESC that is not
				// part of ST starts a new sequence.
				if (c == '\u0007' || c == '\u009c' || (state == State.StringEscape && c == '\\'))
					state = State.Ground;
				else if (c == '\u001b')
					state = State.StringEscape;
				else if (state == State.StringEscape)
				{
					// Re-enter with the same character so that, after a string's ESC, ESC [ still
					// opens a CSI instead of being lost.
					state = State.Escape;
					KE(c);
				}
				return;
			}
			if (c < ' ')
			{
				// ESC restarts even mid-sequence, dropping a partial CSI; CAN and SUB just abandon
				// it.
				if (c == '\u001b')
					state = State.Escape;
				else if (c == '\u0018' || c == '\u001a')
					state = State.Ground;
				else
					Control(c);
				return;
			}
			// 8-bit controls are the same as ESC with the character 0x40 lower.
			if (c >= '\u0080' && c < '\u00a0' && !vt52)
			{
				state = State.Escape;
				// 0x9B becomes '[' and enters CSI just as ESC [ would; 0x9D becomes ']' and starts
				// an OSC string.
				c = (char)(c - 0x40);
			}

			switch (state)
			{
				case State.Ground:
					// Only the set invoked by SO/SI is checked; when it is marked as graphics, 'q'
					// is replaced by index 18 of SpecialGraphics.
					if (c >= '_' && c <= '~' && graphics[shift])
						c = SpecialGraphics[c - '_'];
					screen.TG(c);
					break;
				case State.Escape:
					state = State.Ground;
					if (vt52)
						Vt52(c);
					else
						Escape(c);
					break;
				case State.Charset:
					state = State.Ground;
					// Final '0' selects special graphics; any other final, such as 'B', restores
					// the plain set.
					graphics[charsetSlot] = c == '0';
					break;
				case State.Skip:
					state = State.Ground;
					if (intermediate == '#' && c == '8')
						screen.ZG(LWB.A);
					break;
				case State.Vt52Y:
					if (vt52Row < 0)
					{
						vt52Row = c - ' ';
						break;
					}
					state = State.Ground;
					// Row and column are both offset by a space: ESC Y % ( gives row 5 and column
					// 8.
					screen.SG(c - ' ', vt52Row);
					break;
				case State.Csi:
					Csi(c);
					break;
			}
		}

		void Control(char c)
		{
			switch (c)
			{
				case '\b':
				case '\t':
				case '\r':
				case '\n':
					screen.TG(c);
					break;
				case '\u000b':
				case '\u000c':
					screen.TG('\n');
					break;
				case '\u000e':
					shift = 1;
					break;
				case '\u000f':
					shift = 0;
					break;
			}
		}

		void Escape(char c)
		{
			switch (c)
			{
				case '[':
					state = State.Csi;
					// Parameters, prefix and intermediate from the previous CSI must be cleared
					// here, because Csi only accumulates.
					argCount = 0;
					args[0] = 0;
					prefix = intermediate = '\0';
					break;
				case ']':
				case 'P':
				case '_':
				case '^':
				case 'X':
					state = State.String;
					break;
				case '(':
				case ')':
				case '*':
				case '+':
					charsetSlot = c - '(';
					state = State.Charset;
					break;
				case '#':
				case '%':
				case ' ':
					intermediate = c;
					state = State.Skip;
					break;
				case '7':
					SaveCursor();
					break;
				case '8':
					RestoreCursor();
					break;
				case 'D':
					screen.TG('\n');
					break;
				case 'E':
					screen.TG('\r');
					screen.TG('\n');
					break;
				case 'M':
					ReverseIndex();
					break;
				case 'H':
					screen.ZG(LWB.D);
					break;
				case 'c':
					Reset();
					break;
			}
		}

		void Vt52(char c)
		{
			int x = screen.NG, y = screen.OG;
			switch (c)
			{
				case 'A':
					screen.SG(x, y - 1);
					break;
				case 'B':
					screen.SG(x, y + 1);
					break;
				case 'C':
					screen.SG(x + 1, y);
					break;
				case 'D':
					screen.SG(x - 1, y);
					break;
				case 'F':
				case 'G':
					graphics[shift] = c == 'F';
					break;
				case 'H':
					screen.SG(0, 0);
					break;
				case 'I':
					ReverseIndex();
					break;
				case 'J':
					EraseDisplay(0);
					break;
				case 'K':
					EraseLine(0);
					break;
				case 'Y':
					vt52Row = -1;
					state = State.Vt52Y;
					break;
				case 'Z':
					replies.W("\u001b/Z");
					break;
				case '<':
					vt52 = false;
					break;
			}
		}

		void Csi(char c)
		{
			if (c >= '0' && c <= '9')
			{
				if (argCount == 0)
					argCount = 1;
				// Digits accumulate in the current slot and saturate: 1, 12, 123, 1234, then 12345
				// becomes 9999 and stays there.
				args[argCount - 1] = Math.Min(args[argCount - 1] * 10 + (c - '0'), 9999);
			}
			else if (c == ';' || c == ':')
			{
				if (argCount == 0)
					argCount = 1;
				// Past 16 parameters a separator adds no slot, so further digits keep building the
				// last one.
				if (argCount < args.Length)
					args[argCount++] = 0;
			}
			else if (c >= '<' && c <= '?')
				prefix = c;
			else if (c >= ' ' && c <= '/')
				intermediate = c;
			else
			{
				state = State.Ground;
				// Sequences with an intermediate (cursor style, soft reset) are not supported.
				if (intermediate == '\0')
					Dispatch(c);
			}
		}

		/// <summary>
		/// Parameter i, or def when it is missing or zero.
		/// </summary>
		int Arg(int i, int def)
		{
			// CSI ;5H gives args 0 and 5, so Arg(0, 1) is 1 and Arg(1, 1) is 5.
			return i < argCount && args[i] > 0 ? args[i] : def;
		}

		void Dispatch(char c)
		{
			int x = screen.NG, y = screen.OG, n = Arg(0, 1), columns = screen.KG, rows = screen.LG;
			if (prefix == '?')
			{
				if (c == 'h' || c == 'l')
				{
					for (int i = 0; i < argCount; i++)
						SetMode(args[i], c == 'h');
				}
				return;
			}
			// A secondary device attributes request is answered with this fixed string; any other
			// prefix then stops here.
			if (prefix == '>' && c == 'c')
				replies.W("\u001b[>0;10;0c");
			if (prefix != '\0')
				return;

			switch (c)
			{
				case '@':
					Shift(x, y, n);
					break;
				case 'A':
					// A row at or below PG stops at PG, and one above it stops at 0: with PG 5, y
					// 10 and n 20 the target row is 5.
					screen.SG(x, Math.Max(y - n, y >= screen.PG ? screen.PG : 0));
					break;
				case 'B':
				case 'e':
					screen.SG(x, Math.Min(y + n, y <= screen.QG ? screen.QG : rows - 1));
					break;
				case 'C':
				case 'a':
					screen.SG(x + n, y);
					break;
				case 'D':
					screen.SG(x - n, y);
					break;
				case 'E':
					screen.SG(0, Math.Min(y + n, y <= screen.QG ? screen.QG : rows - 1));
					break;
				case 'F':
					screen.SG(0, Math.Max(y - n, y >= screen.PG ? screen.PG : 0));
					break;
				case 'G':
				case '`':
					screen.SG(n - 1, y);
					break;
				case 'H':
				case 'f':
					// Row comes first and column second, both 1-based: CSI 5;10H passes column 9
					// and row 4.
					screen.SG(Arg(1, 1) - 1, n - 1);
					break;
				case 'd':
					screen.SG(x, n - 1);
					break;
				case 'J':
					EraseDisplay(Arg(0, 0));
					break;
				case 'K':
					EraseLine(Arg(0, 0));
					break;
				case 'X':
					// Erases n cells capped at the line end: x 78 and n 5 on 80 columns erase 2.
					screen.UG(x, y, Math.Min(n, columns - x), 1);
					break;
				case 'L':
				case 'M':
					// Insert line and delete line act only when the cursor row lies between PG and
					// QG, scrolling from that row down to QG.
					if (y >= screen.PG && y <= screen.QG)
					{
						Scroll(y, c == 'L' ? -n : n);
						screen.SG(0, y);
					}
					break;
				case 'P':
					Shift(x, y, -n);
					break;
				case 'S':
					Scroll(screen.PG, n);
					break;
				case 'T':
					if (argCount <= 1)
						Scroll(screen.PG, -n);
					break;
				case 'g':
					if (Arg(0, 0) == 0)
						screen.ZG(LWB.B);
					else if (args[0] == 3)
						screen.ZG(LWB.C);
					break;
				case 'm':
					SelectGraphicRendition();
					break;
				case 'n':
					// args[0] reads as 0 when absent because ESC [ zeroed it; CSI 6n at x 4, y 2
					// replies ESC [3;5R.
					if (args[0] == 5)
						replies.W("\u001b[0n");
					else if (args[0] == 6)
						replies.W(string.Format(CultureInfo.InvariantCulture, "\u001b[{0};{1}R", y + 1, x + 1));
					break;
				case 'c':
					if (Arg(0, 0) == 0)
						replies.W("\u001b[?1;2c");
					break;
				case 'r':
					int top = Arg(0, 1), bottom = Arg(1, rows);
					// The region needs top above bottom and bottom inside the screen: CSI 2;24r on
					// 24 rows passes 1 and 23 and then SG(0, 0), while CSI 5;5r is ignored.
					if (top < bottom && bottom <= rows)
					{
						screen.RG(top - 1, bottom - 1);
						screen.SG(0, 0);
					}
					break;
				case 's':
					SaveCursor();
					break;
				case 'u':
					RestoreCursor();
					break;
				case 't':
					// Only request 8 is forwarded; CSI 8;40;120t yields 120 columns and 40 rows,
					// and missing values keep the current size.
					if (Arg(0, 0) == 8)
						screen.YG(new ActionRequestEventArgs(RequestedAction.ResizeScreen, Arg(2, columns), Arg(1, rows)));
					break;
			}
		}

		/// <summary>
		/// DECSET and DECRST.
		/// </summary>
		void SetMode(int mode, bool on)
		{
			switch (mode)
			{
				case 1:
					if (options != null)
						options.IsCursorKeyApplication = on;
					break;
				case 2:
					if (!on)
						vt52 = true;
					break;
				case 7:
					if (options != null && options.IsAutoWrap != on)
						options.AutoWrapMode = on ? AutoWrapMode.On : AutoWrapMode.Off;
					break;
				case 25:
					screen.IG = on;
					break;
				case 47:
				case 1047:
					screen.XG(on ? ScreenBufferMode.B : ScreenBufferMode.A, on && mode == 1047);
					break;
				case 1048:
					if (on)
						SaveCursor();
					else
						RestoreCursor();
					break;
				case 1049:
					if (on)
					{
						// 1049 saves before switching buffers, and on leaving switches back before
						// restoring, so the restore comes after the switch back.
						SaveCursor();
						screen.XG(ScreenBufferMode.B, true);
					}
					else
					{
						screen.XG(ScreenBufferMode.A, false);
						RestoreCursor();
					}
					break;
				case 9:
				case 1000:
				case 1002:
				case 1003:
					screen.JG = !on ? MouseTrackingMode.A : mode == 9 ? MouseTrackingMode.B : mode == 1000 ? MouseTrackingMode.C : mode == 1002 ? MouseTrackingMode.D : MouseTrackingMode.E;
					break;
			}
		}

		void SelectGraphicRendition()
		{
			// A bare CSI m reads args[0], zeroed by ESC [, and so acts as SGR 0.
			if (argCount == 0)
				argCount = 1;
			for (int i = 0; i < argCount; i++)
			{
				// Besides the cases below, 90 to 97 give foreground 8 to 15 and 100 to 107 give
				// background 8 to 15.
				int a = args[i];
				if (a == 38 || a == 48)
				{
					// 38;5;index or 38;2;r;g;b; a direct colour is taken to the nearest of the
					// 6x6x6 cube.
					int color = -1;
					// Too few values leave color at -1 and i unmoved, so the remaining values are
					// read as separate codes.
					if (i + 2 < argCount && args[i + 1] == 5)
					{
						color = args[i + 2];
						i += 2;
					}
					else if (i + 4 < argCount && args[i + 1] == 2)
					{
						// Each channel is scaled to 0..5 with rounding: 38;2;255;128;0 gives 5, 3
						// and 0, and colour 16 + 180 + 18 + 0 = 214.
						color = 16 + 36 * ((args[i + 2] * 5 + 127) / 255) + 6 * ((args[i + 3] * 5 + 127) / 255) + (args[i + 4] * 5 + 127) / 255;
						i += 4;
					}
					if (color < 0 || color > 255)
						continue;
					if (a == 38)
						fore = color;
					else
						back = color;
				}
				else if (a >= 30 && a <= 37)
					fore = a - 30;
				else if (a >= 40 && a <= 47)
					back = a - 40;
				else if (a >= 90 && a <= 97)
					fore = a - 82;
				else if (a >= 100 && a <= 107)
					back = a - 92;
				else
				{
					switch (a)
					{
						case 0:
							fore = 7;
							back = 0;
							inverse = false;
							screen.FG = TextIntensity.Normal;
							screen.EG = ConsoleUnderline.None;
							screen.GG = TextBlink.A;
							screen.HG = false;
							break;
						case 1:
							screen.FG = TextIntensity.Bold;
							break;
						case 2:
							screen.FG = TextIntensity.Faint;
							break;
						case 22:
							screen.FG = TextIntensity.Normal;
							break;
						case 3:
						case 23:
							screen.HG = a == 3;
							break;
						case 4:
							screen.EG = ConsoleUnderline.Single;
							break;
						case 21:
							screen.EG = ConsoleUnderline.Double;
							break;
						case 24:
							screen.EG = ConsoleUnderline.None;
							break;
						case 5:
							screen.GG = TextBlink.B;
							break;
						case 6:
							screen.GG = TextBlink.C;
							break;
						case 25:
							screen.GG = TextBlink.A;
							break;
						case 7:
						case 27:
							inverse = a == 7;
							break;
						case 39:
							fore = 7;
							break;
						case 49:
							back = 0;
							break;
					}
				}
			}
			ApplyColors();
		}

		void ApplyColors()
		{
			// fore and back keep the host's values, so SGR 27 can undo SGR 7 without losing
			// colours.
			screen.CG = inverse ? back : fore;
			screen.DG = inverse ? fore : back;
		}

		void EraseLine(int mode)
		{
			// Mode 0 runs from x to the line end, 1 from 0 through x inclusive, and any other
			// value the whole line; x 10 with mode 1 erases 11 cells.
			int x = screen.NG, from = mode == 0 ? x : 0, to = mode == 1 ? x + 1 : screen.KG;
			screen.UG(from, screen.OG, to - from, 1);
		}

		void EraseDisplay(int mode)
		{
			int y = screen.OG;
			// Modes 0 and 1 split the screen at the cursor line; values other than 0, 1 and 2 do
			// nothing.
			if (mode == 2)
				screen.UG(0, 0, screen.KG, screen.LG);
			else if (mode == 0)
			{
				EraseLine(0);
				screen.UG(0, y + 1, screen.KG, screen.LG - y - 1);
			}
			else if (mode == 1)
			{
				screen.UG(0, 0, screen.KG, y);
				EraseLine(1);
			}
		}

		/// <summary>
		/// Moves rows from top to the end of the scroll region up by count rows (down when count
		/// is negative) and clears the rows left behind.
		/// </summary>
		void Scroll(int top, int count)
		{
			// height counts rows from top through QG, and n never exceeds it: top 0, QG 23 and
			// count 3 move the 21 rows from row 3 to row 0 and clear rows 21 to 23.
			int columns = screen.KG, bottom = screen.QG, height = bottom - top + 1, n = Math.Min(Math.Abs(count), height);
			if (count > 0)
			{
				screen.VG(0, top + n, columns, height - n, 0, top);
				screen.UG(0, bottom - n + 1, columns, n);
			}
			else
			{
				screen.VG(0, top, columns, height - n, 0, top + n);
				screen.UG(0, top, columns, n);
			}
		}

		/// <summary>
		/// Inserts count blanks at the cursor (deletes characters when count is negative).
		/// </summary>
		void Shift(int x, int y, int count)
		{
			// width counts cells from x to the line end: 80 columns, x 10 and count -3 move 67
			// cells from column 13 to 10 and clear columns 77 to 79.
			int width = screen.KG - x, n = Math.Min(Math.Abs(count), width);
			if (count > 0)
			{
				screen.VG(x, y, width - n, 1, x + n, y);
				screen.UG(x, y, n, 1);
			}
			else
			{
				screen.VG(x + n, y, width - n, 1, x, y);
				screen.UG(screen.KG - n, y, n, 1);
			}
		}

		void ReverseIndex()
		{
			int y = screen.OG;
			if (y == screen.PG)
				Scroll(y, -1);
			else
				screen.SG(screen.NG, y - 1);
		}

		void SaveCursor()
		{
			// There is a single slot: each save overwrites the last, and a restore before any save
			// uses the field defaults, colour 7 on 0 at position 0, 0.
			savedX = screen.NG;
			savedY = screen.OG;
			savedFore = fore;
			savedBack = back;
			savedInverse = inverse;
			savedIntensity = screen.FG;
			savedUnderline = screen.EG;
			savedBlink = screen.GG;
			savedItalic = screen.HG;
			graphics.CopyTo(savedGraphics, 0);
			savedShift = shift;
		}

		void RestoreCursor()
		{
			fore = savedFore;
			back = savedBack;
			inverse = savedInverse;
			ApplyColors();
			screen.FG = savedIntensity;
			screen.EG = savedUnderline;
			screen.GG = savedBlink;
			screen.HG = savedItalic;
			savedGraphics.CopyTo(graphics, 0);
			shift = savedShift;
			screen.SG(savedX, savedY);
		}

		void Reset()
		{
			// One zero parameter makes SelectGraphicRendition act as SGR 0 before the charsets and
			// modes are cleared.
			args[0] = 0;
			argCount = 1;
			SelectGraphicRendition();
			Array.Clear(graphics, 0, graphics.Length);
			shift = 0;
			screen.IG = true;
			screen.JG = MouseTrackingMode.A;
			screen.XG(ScreenBufferMode.A, false);
			screen.RG(0, -1);
			screen.WG(ScreenEraseMode.A);
		}
	}
}
