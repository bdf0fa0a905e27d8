/*
 * Turns console key presses and pasted text into the strings sent to the host, using the
 * TerminalOptions assigned through the property. GetKeyBytes tries these in order: the Wyse60
 * terminal lookup, function keys through HandleFunctionKey, Pick-mode editing keys, fixed keys,
 * editing keys through HandleSpecialKey, arrow keys through KeyStart, and finally the key
 * character after Ctrl and Alt handling. The IKeyboardEncoder members only forward to the public
 * methods.
 */
namespace Rebex.TerminalEmulation
{
	using System;
	using System.Text;


	/// <summary>
	/// Simulates keyboard for terminal.
	/// </summary>
	internal class KeyboardSimulator : IKeyboardEncoder
	{
		/// <summary>
		/// Indexed by F-key position 0 to 11, plus 12 for Shift and 24 for Ctrl, so the 48
		/// characters cover every Shift/Ctrl combination; for example, Shift+F3 gives 2 + 12 = 14,
		/// which is 'a', so the key is sent as CSI a.
		/// </summary>
		private const string ScoFunctionKeyCodes = "MNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz@[\\]^_`{";
		private const string EscapeSequence = "\x1b";
		private const string CsiSequence = "\x1b[";
		private const string OscSequence = "\x1b]";
		private const string Ss3Sequence = "\x1bO";
		private const string BackspaceText = "\x08";
		private const string DeleteText = "\x7f";
		private const char NullChar = '\0';
		private const char StartOfHeadingChar = '\x01';
		private const char CarriageReturnChar = '\r';
		private const char DeviceControl1Char = '\x11';
		private const char DeleteChar = '\x7f';
		/// <summary>
		/// GetCtrlChar returns this for a Ctrl combination with no code; GetKeyBytes then returns
		/// an empty string, so Ctrl+0, Ctrl+1 and Ctrl+9 send nothing.
		/// </summary>
		internal const char UndefinedChar = '\uffff';  // marks control key as undefined

		/// <summary>
		/// Ctrl+Key control codes for digits 0 to 9.
		/// </summary>
		internal static readonly char[] CtrlDigitCodes = new char[]
			{UndefinedChar, UndefinedChar, '\0', '\x1b', '\x1c', '\x1d', '\x1e', '\x1f', '\x7f', UndefinedChar};

		/// <summary>
		/// Shift+Key characters for digits 0 to 9.
		/// </summary>
		internal static readonly char[] ShiftDigitCodes = new char[]
			{')' , '!' , '@' , '#' , '$' , '%' , '^' , '&' , '*' , '('};

		/// <summary>
		/// Null until the setter runs, and no constructor sets it, so it must be assigned before
		/// GetKeyBytes or GetPastedBytes, which both read it without checks.
		/// </summary>
		private TerminalOptions options;

		/// <summary>
		/// Creates new keyboard simulator.
		/// </summary>
		public KeyboardSimulator()
		{
		}

		/// <summary>
		/// Gets or sets current terminal emulation options.
		/// </summary>
		public TerminalOptions TerminalOptions
		{
			get { return options; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				options = value;
			}
		}

		TerminalOptions IKeyboardEncoder.Options
		{
			get { return TerminalOptions; }
			set { TerminalOptions = value; }
		}

		string IKeyboardEncoder.Encode(ConsoleKeyInfo key)
		{
			return GetKeyBytes(key);
		}

		string IKeyboardEncoder.Encode(string text)
		{
			return GetPastedBytes(text);
		}

		/// <summary>
		/// Gets bytes inserted by pasting specified text to terminal.
		/// </summary>
		public string GetPastedBytes(string text)
		{
			if (text == null)
				throw new ArgumentNullException("text");

			// Both CR and LF map to the string returned by OB, so the host sees one newline form
			// whatever the clipboard used.
			string newline = options.OB();
			string backspace = options.ForceNondestructiveBackspace ? BackspaceText : DeleteText;

			StringBuilder result = new StringBuilder();

			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '\r')
				{
					result.Append(newline);

				}
				else if (text[i] == '\n')
				{
					// An LF right after a CR is dropped, so "a\r\nb" yields one newline between a
					// and b, while "\n\n" yields two.
					if ((i == 0) || (text[i - 1] != '\r'))
						result.Append(newline);

				}
				else if (text[i] == (char)127) // DEL
				{
					// A pasted DEL becomes BS when ForceNondestructiveBackspace is set; otherwise
					// it stays DEL.
					result.Append(backspace);

				}
				else
				{
					result.Append(text[i]);
				}
			}

			return result.ToString();
		}


		/// <summary>
		/// Gets bytes inserted by pressing specified key sequence to terminal.
		/// </summary>
		public string GetKeyBytes(ConsoleKeyInfo keyInfo)
		{
			string visionInputSequence;
			// For the Wyse60 terminal type, a non-null result from KB takes priority over
			// everything else, including F keys; null falls through to the normal handling.
			if (this.options.TerminalType == TerminalType.Wyse60 && (visionInputSequence = this.options.KB(keyInfo.Key, keyInfo.Modifiers)) != null)
				return visionInputSequence;

			if (keyInfo.Key >= ConsoleKey.F1 && keyInfo.Key <= ConsoleKey.F20)
				return HandleFunctionKey(keyInfo);

			// In Pick mode the editing and arrow keys return fixed strings here, before the
			// general switch can handle them.
			if (options.FunctionKeysMode == FunctionKeysMode.Pick)
			{
				switch (keyInfo.Key)
				{
					case ConsoleKey.Home: return "\uE085";
					case ConsoleKey.End: return "\uE086";
					case ConsoleKey.Insert: return "\uE083";
					case ConsoleKey.Delete: return "\uE084";
					case ConsoleKey.PageUp: return "\uE087";
					case ConsoleKey.PageDown: return "\uE088";
					case ConsoleKey.UpArrow: return "\x1a";
					case ConsoleKey.DownArrow: return "\x0b";
					case ConsoleKey.RightArrow: return "\x06";
					case ConsoleKey.LeftArrow: return "\x15";
				}
			}

			switch (keyInfo.Key)
			{
				case ConsoleKey.Enter:
					// Enter sends the same newline string as pasting, with an ESC prefix for Alt
					// where Make8BitSequence applies one.
					return Make8BitSequence(keyInfo.Modifiers, options.OB());

				case ConsoleKey.Tab:
					// Shift+Tab sends CSI Z; any other Tab sends HT.
					if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
						return "\x1b[Z";
					else
						return "\x09";

				case ConsoleKey.Backspace:
					// Shift inverts the configured choice: with BackspaceSequence.Del, Backspace
					// sends DEL and Shift+Backspace sends BS.
					if ((options.BackspaceSequence == BackspaceSequence.Del) ^ HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
						return DeleteText;
					else
						return BackspaceText;

				case ConsoleKey.Escape:
					return EscapeSequence;

				case ConsoleKey.PageUp:
				case ConsoleKey.PageDown:
				case ConsoleKey.End:
				case ConsoleKey.Home:
				case ConsoleKey.Insert:
				case ConsoleKey.Delete:
					return HandleSpecialKey(keyInfo);

				case ConsoleKey.UpArrow:
					// For example, Up sends ESC A in VT52 key mode, ESC O A in cursor application
					// mode, and ESC [ A otherwise.
					return KeyStart + "A";
				case ConsoleKey.DownArrow:
					return KeyStart + "B";
				case ConsoleKey.RightArrow:
					return KeyStart + "C";
				case ConsoleKey.LeftArrow:
					return KeyStart + "D";
			}

			// for all special keys use the key char
			char keyChar = keyInfo.KeyChar;
			// When no character came with a letter or digit key, the enum value stands in, since
			// ConsoleKey.A is 65 ('A') and ConsoleKey.D0 is 48 ('0').
			if (keyChar == '\uffff' &&
				((keyInfo.Key >= ConsoleKey.A && keyInfo.Key <= ConsoleKey.Z)
				|| (keyInfo.Key >= ConsoleKey.D0 && keyInfo.Key <= ConsoleKey.D9)))
				keyChar = (char)keyInfo.Key;

			keyChar = Make8BitChar(keyInfo.Modifiers, keyChar);
			// Reached when Ctrl is held on a digit with no control code, such as Ctrl+1.
			if (keyChar == '\uffff')
				return String.Empty;

			return Make8BitSequence(keyInfo.Modifiers, keyChar.ToString());
		}

		private string Make8BitSequence(ConsoleModifiers modifiers, string text)
		{
			// Alt adds an ESC prefix only for the Default and VT52 terminal types, so Alt+x sends
			// ESC x there; the other types ignore Alt.
			bool isPT100 = ((options.TerminalType == TerminalType.Default) || (options.TerminalType == TerminalType.VT52));

			if (!(isPT100 && HasModifiers(modifiers, ConsoleModifiers.Alt)))
				return text;

			return EscapeSequence + text;
		}

		private char Make8BitChar(ConsoleModifiers modifiers, char c)
		{
			if (!HasModifiers(modifiers, ConsoleModifiers.Control))
				return c;
			else
				return GetCtrlChar(c);
		}

		/// <summary>
		/// Masks letters to their low five bits, so both 'c' (0x63) and 'C' (0x43) give 0x03.
		/// Digits come from CtrlDigitCodes, so Ctrl+3 gives ESC and Ctrl+8 gives DEL. All other
		/// characters are returned unchanged.
		/// </summary>
		internal static char GetCtrlChar(char c)
		{
			if ((c >= '0') && (c <= '9'))
			{
				return CtrlDigitCodes[c - '0'];
			}
			else if (((c >= 'a') && (c <= 'z'))
				|| ((c >= 'A') && (c <= 'Z')))
			{
				return (char)(c & 0x001F);
			}
			else
			{
				// other keys pass through
				return c;
			}
		}

		#region Internals

		/// <summary>
		/// VT52 key mode takes precedence over cursor application mode.
		/// </summary>
		private string KeyStart
		{
			get
			{
				if (options.IsVT52KeyMode)
					return EscapeSequence;
				else
				{
					if (options.IsCursorKeyApplication)
						return Ss3Sequence;
					else
						return CsiSequence;
				}
			}
		}

		private static bool HasModifiers(ConsoleModifiers context, ConsoleModifiers mod)
		{
			// True when any bit of mod is set in context.
			return ((context & mod) > 0);
		}

		#region F1 - F20 keys

		/// <summary>
		/// Mode-specific branches may return early; every other path ends in the shared CSI n ~
		/// encoding, where offset adds gaps to the number and subcodes holds an optional
		/// ";modifier" part.
		/// </summary>
		private string HandleFunctionKey(ConsoleKeyInfo keyInfo)
		{
			ConsoleKey key = keyInfo.Key;
			int offset = 0;
			string subcodes = "";

			// Only F1 to F12 are encoded in this mode; the rest return an empty string. With Ctrl,
			// numbering starts at 23 and skips values after F4 and F6, so Ctrl+F7 gives 23 + 2 + 6
			// = 31 and is sent as CSI 31~; Ctrl+F11 and Ctrl+F12 are renumbered as F1 and F2.
			if(options.FunctionKeysMode == FunctionKeysMode.HpUx)
			{
				if (key <= ConsoleKey.F12)
				{
					if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Control))
					{
						if (key <= ConsoleKey.F10)
						{
							if (key >= ConsoleKey.F5)
								offset++;
							if (key >= ConsoleKey.F7)
								offset++;
						}
						else
						{
							key = (ConsoleKey)((int)key - 10);
						}

						return CsiSequence + (23 + offset + (int)key - (int)ConsoleKey.F1) + "~";
					}

					// Without Ctrl, numbering starts at 17 and skips values before F6, F10 and
					// F12, so F5 sends CSI 21~, F6 sends CSI 23~, F10 sends CSI 28~ and F12 sends
					// CSI 31~.
					if (key >= ConsoleKey.F6)
						offset++;
					if (key >= ConsoleKey.F10)
						offset++;
					if (key >= ConsoleKey.F12)
						offset++;

					return CsiSequence + (17 + offset + (int)key - (int)ConsoleKey.F1) + "~";
				}

				return string.Empty;
			}

			if (options.FunctionKeysMode == FunctionKeysMode.Sco)
			{
				// F13 to F20 do not return here; they fall through to the generic encoding, so F13
				// is sent as CSI 25~.
				if (key <= ConsoleKey.F12)
				{
					offset = (int)key - (int)ConsoleKey.F1;
					if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
						offset = offset + 12;
					if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Control))
						offset = offset + 12 * 2;
					return CsiSequence + (ScoFunctionKeyCodes[offset]);
				}
			}
			else if ((options.FunctionKeysMode == FunctionKeysMode.CommonExtended) || (options.FunctionKeysMode == FunctionKeysMode.ScoAlternative))
			{
				// Shift counts 2, Alt 3 and Ctrl 5, and each further modifier first subtracts one,
				// giving Shift+Alt 4, Shift+Ctrl 6, Alt+Ctrl 7 and all three 8; a nonzero value
				// becomes subcodes, such as ";5".
				int mods = 0;
				if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
					mods = mods + 2;
				if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Alt))
				{
					if (mods > 0)
						mods--;
					mods = mods + +3;

				}
				if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Control))
				{
					if (mods > 0)
						mods--;
					mods = mods + 5;
				}

				if (mods > 0)
					subcodes = ";" + mods;

				// In CommonExtended mode F1-F4 use SS3 P-S, or CSI 1 with the modifier parameter
				// before P-S; F5 and above fall through to the CSI ~ encoding below.
				if (options.FunctionKeysMode == FunctionKeysMode.CommonExtended && key <= ConsoleKey.F4)
					return (mods > 0 ? CsiSequence + "1" + subcodes : Ss3Sequence) + (char)((int)'P' + (int)key - (int)ConsoleKey.F1);
			}
			else if (options.FunctionKeysMode == FunctionKeysMode.Wyse60)
			{
				// F1 to F16 send SOH, a letter and CR, counting from '@' unshifted or '`' with
				// Shift: F1 sends "\x01@\r" and Shift+F2 sends "\x01a\r". F17 and above fall
				// through.
				if (key <= ConsoleKey.F16)
				{
					if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
						return "\x01" + ((char)((int)'\x60' + (int)key - (int)ConsoleKey.F1)) + "\r";
					else
						return "\x01" + ((char)((int)'@' + (int)key - (int)ConsoleKey.F1)) + "\r";
				}
			}
			else if (options.FunctionKeysMode == FunctionKeysMode.Pick)
			{
				// Unshifted F1 to F12 return from the first switch. Shift+F1 to Shift+F12 and F13
				// to F20 reach the second switch, which has a case for every key from F1 to F20,
				// so Pick mode never goes past this block.
				if ((key >= ConsoleKey.F1) && (key <= ConsoleKey.F12))
				{
					if (!HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
					{
						switch (key)
						{
							case ConsoleKey.F1: return "\x01\x06";
							case ConsoleKey.F2: return "\x01\x04";
							case ConsoleKey.F3: return "\x01\x03";
							case ConsoleKey.F4: return "\x01\x05";
							case ConsoleKey.F5: return "\x01\x12";
							case ConsoleKey.F6: return "\x01\x17";
							case ConsoleKey.F7: return "\x01\x14";
							case ConsoleKey.F8: return "\x01\x0c";
							case ConsoleKey.F9: return "\x01\x09";
							case ConsoleKey.F10: return "\x01\x0f";
							case ConsoleKey.F11: return "\x01\x10";
							case ConsoleKey.F12: return "\x01\x0e";
						}
					}
				}


				switch (key)
				{
					case ConsoleKey.F1: return "\x11p";
					case ConsoleKey.F2: return "\x11q";
					case ConsoleKey.F3:
					case ConsoleKey.F13: return "\x11r";
					case ConsoleKey.F4:
					case ConsoleKey.F14: return "\x11s";
					case ConsoleKey.F5:
					case ConsoleKey.F15: return "\x11t";
					case ConsoleKey.F6:
					case ConsoleKey.F16: return "\x11u";
					case ConsoleKey.F7:
					case ConsoleKey.F17: return "\x01\x16";
					case ConsoleKey.F8:
					case ConsoleKey.F18: return "\x01\x02";
					case ConsoleKey.F9:
					case ConsoleKey.F19: return "\x01\x18";
					case ConsoleKey.F10:
					case ConsoleKey.F20: return "\x11y";
					case ConsoleKey.F11: return "\x11z";
					case ConsoleKey.F12: return "\x01\x0b";
				}
			}

			// In this mode Ctrl sends nothing, Shift+F1 to Shift+F8 become F13 to F20, and Shift
			// on F9 or above sends nothing.
			if (options.FunctionKeysMode == FunctionKeysMode.LinuxAlternative)
			{
				if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Control))
					return String.Empty;

				if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
				{
					if (key <= ConsoleKey.F8)
						key = (ConsoleKey)((int)key + 12);
					else
						return String.Empty;
				}
			}
			else if (subcodes.Length == 0)
			{
				// Shift is folded into the key number only when no modifier subcode was built, so
				// Shift+F3 becomes F13 and is sent as CSI 25~.
				if ((HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
					&& (key >= ConsoleKey.F1) && (key <= ConsoleKey.F10))
				{
					// for F1-F10 emulate second half of F keys
					key = (ConsoleKey)((int)key + 10);
				}
			}

			// F1 to F9 send ESC followed by '1' to '9', and F10 sends ESC 0; F11 and above use the
			// generic encoding.
			if (options.FunctionKeysMode == FunctionKeysMode.CommonAlternative)
			{
				if (key == ConsoleKey.F10)
					return EscapeSequence + "0";
				else if ((key >= ConsoleKey.F1) && (key <= ConsoleKey.F9))
					return EscapeSequence + (char)((int)'1' + (int)key - (int)ConsoleKey.F1);
			}
			else
			{

				// offset is still 0 here, since it is changed only in the HpUx and Sco branches
				// that return, so F1 gives 'P' and F5 gives 'T'.
				if ((options.FunctionKeysMode == FunctionKeysMode.VT100Plus) || (options.IsVT52KeyMode))
				{
					if (key <= ConsoleKey.F12)
					{
						if (options.FunctionKeysMode == FunctionKeysMode.VT100Plus)
							return Ss3Sequence + (char)((int)'P' + (int)key - (int)ConsoleKey.F1 - offset);
						else
							return EscapeSequence + (char)((int)'P' + (int)key - (int)ConsoleKey.F1 - offset);
					}
				}

				// F1 to F5 send CSI [ A to CSI [ E; Shift+F1 in LinuxAlternative has already
				// become F13 and so skips this.
				if ((options.FunctionKeysMode == FunctionKeysMode.Linux) || (options.FunctionKeysMode == FunctionKeysMode.LinuxAlternative))
				{
					if (key <= ConsoleKey.F5)
						return CsiSequence + '[' + (char)((int)'A' + (int)key - (int)ConsoleKey.F1);
				}

				// F1 to F4 send SS3 P to SS3 S; F5 and above use the generic encoding.
				if (options.FunctionKeysMode == FunctionKeysMode.XtermR6)
				{
					if (key <= ConsoleKey.F4)
						return Ss3Sequence + (char)((int)'P' + (int)key - (int)ConsoleKey.F1);
				}
			}

			// Numbering starts at 11 and skips values before F6, F11, F15 and F17: F1 sends 11, F5
			// sends 15, F6 sends 17, F10 sends 21, F11 sends 23, F15 sends 28 and F20 sends 34.
			// For example, Ctrl+F5 in CommonExtended mode is sent as CSI 15;5~.
			if (key >= ConsoleKey.F6)
				offset++;
			if (key >= ConsoleKey.F11)
				offset++;
			if (key >= ConsoleKey.F15)
				offset++;
			if (key >= ConsoleKey.F17)
				offset++;

			if (key <= ConsoleKey.F20)
				return CsiSequence + (11 + offset + (int)key - (int)ConsoleKey.F1) + subcodes + '~';

			return String.Empty;
		}

		#endregion

		#region special keys

		/// <summary>
		/// Called only for Home, End, Insert, Delete, PageUp and PageDown. Rxvt Home and End are
		/// checked first, then the mode branches either return or pick a digit, and the rest is
		/// sent as CSI digit ~.
		/// </summary>
		private string HandleSpecialKey(ConsoleKeyInfo keyInfo)
		{
			if (options.IsRxvt)
			{
				switch (keyInfo.Key)
				{
					case ConsoleKey.Home: return CsiSequence + 'H';
					case ConsoleKey.End: return Ss3Sequence + 'w';
				}
			}

			// '\0' means no mode-specific digit was chosen, so the default numbering below
			// applies.
			char specialKeyCode = '\0';

			if (options.IsVT52KeyMode)
			{
				switch (keyInfo.Key)
				{
					case ConsoleKey.Home: return EscapeSequence + 'H';
					case ConsoleKey.End: return EscapeSequence + 'E';
					case ConsoleKey.Insert: return EscapeSequence + 'L';
					case ConsoleKey.Delete: return EscapeSequence + 'M';
					case ConsoleKey.PageUp: return EscapeSequence + 'I';
					case ConsoleKey.PageDown: return EscapeSequence + 'G';
				}
			}
			else if (options.FunctionKeysMode == FunctionKeysMode.Wyse60)
			{
				if (HasModifiers(keyInfo.Modifiers, ConsoleModifiers.Shift))
				{
					switch (keyInfo.Key)
					{
						case ConsoleKey.Home: return EscapeSequence + '{';
						case ConsoleKey.End: return EscapeSequence + 'T';
						case ConsoleKey.Insert: return EscapeSequence + 'Q';
						case ConsoleKey.Delete: return EscapeSequence + 'R';
						case ConsoleKey.PageUp: return EscapeSequence + 'J';
						case ConsoleKey.PageDown: return EscapeSequence + 'K';
					}
				}
				else
				{
					switch (keyInfo.Key)
					{
						case ConsoleKey.Home: return "\x1e";
						case ConsoleKey.End: return EscapeSequence + 'T';
						case ConsoleKey.Insert: return EscapeSequence + 'E';
						case ConsoleKey.Delete: return EscapeSequence + 'W';
						case ConsoleKey.PageUp: return EscapeSequence + 'J';
						case ConsoleKey.PageDown: return EscapeSequence + 'K';
					}
				}
			}
			else if (options.FunctionKeysMode == FunctionKeysMode.Sco)
			{
				switch (keyInfo.Key)
				{
					case ConsoleKey.Home: return CsiSequence + 'H';
					case ConsoleKey.End: return CsiSequence + 'F';
					case ConsoleKey.Insert: return CsiSequence + 'L';
					case ConsoleKey.Delete: return DeleteText;
					case ConsoleKey.PageUp: return CsiSequence + 'I';
					case ConsoleKey.PageDown: return CsiSequence + 'G';
				}
			}
			else if (options.FunctionKeysMode == FunctionKeysMode.CommonExtended)
			{
				switch (keyInfo.Key)
				{
					case ConsoleKey.Home: return CsiSequence + 'H';
					case ConsoleKey.End: return CsiSequence + 'F';
				}
			}
			else if (options.FunctionKeysMode == FunctionKeysMode.VT400)
			{
				switch (keyInfo.Key)
				{
					// VT400 numbering: Insert 1, Home 2, PageUp 3, Delete 4, End 5, PageDown 6.
					case ConsoleKey.Home: specialKeyCode = '2'; break;
					case ConsoleKey.End: specialKeyCode = '5'; break;
					case ConsoleKey.Insert: specialKeyCode = '1'; break;
					case ConsoleKey.Delete: specialKeyCode = '4'; break;
					case ConsoleKey.PageUp: specialKeyCode = '3'; break;
					case ConsoleKey.PageDown: specialKeyCode = '6'; break;
				}
			}
			else if (options.FunctionKeysMode == FunctionKeysMode.HpUx)
			{
				switch (keyInfo.Key)
				{
					// Only PageUp and PageDown have HP-UX codes; the other keys use the default
					// numbering.
					case ConsoleKey.PageUp: return Ss3Sequence + 'Q';
					case ConsoleKey.PageDown: return Ss3Sequence + 'S';
				}
			}

			// Also covers modes whose switch did not return, for example CommonExtended mode for Insert,
			// Delete, PageUp and PageDown.
			if (specialKeyCode == '\0')
			{
				// Default numbering: Home 1, Insert 2, Delete 3, End 4, PageUp 5, PageDown 6.
				switch (keyInfo.Key)
				{
					case ConsoleKey.Home: specialKeyCode = '1'; break;
					case ConsoleKey.End: specialKeyCode = '4'; break;
					case ConsoleKey.Insert: specialKeyCode = '2'; break;
					case ConsoleKey.Delete: specialKeyCode = '3'; break;
					case ConsoleKey.PageUp: specialKeyCode = '5'; break;
					case ConsoleKey.PageDown: specialKeyCode = '6'; break;
				}
			}

			// For example, Delete in the default mode sends CSI 3~, and Home in VT400 mode sends
			// CSI 2~.
			return CsiSequence + specialKeyCode + '~';
		}

		#endregion

		#endregion
	}
}
