using System;
using System.Drawing;
using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Terminal emulation options.
	/// </summary>
	public class TerminalOptions
	{
		private ColorScheme colorScheme;
		private int schemeVersion;

		/// <summary>
		/// Initializes a new instance with the default options.
		/// </summary>
		public TerminalOptions()
		{
			TerminalName = "xterm";
			TerminalType = TerminalType.Default;
			Encoding = new UTF8Encoding(false);
			FunctionKeysMode = FunctionKeysMode.CommonExtended;
			BackspaceSequence = BackspaceSequence.Del;
			AutoWrapMode = AutoWrapMode.On;
			NewLineSequence = "\r";
		}

		/// <summary>Columns of the terminal, or null for the default.</summary>
		public int? Columns { get; set; }

		/// <summary>Rows of the terminal, or null for the default.</summary>
		public int? Rows { get; set; }

		/// <summary>Command to execute instead of a shell, or null.</summary>
		public string RemoteCommand { get; set; }

		/// <summary>Terminal name announced to the server.</summary>
		public string TerminalName { get; set; }

		/// <summary>Terminal whose keyboard is emulated.</summary>
		public TerminalType TerminalType { get; set; }

		/// <summary>Character encoding of the data.</summary>
		public Encoding Encoding { get; set; }

		/// <summary>Sequences sent by the function keys.</summary>
		public FunctionKeysMode FunctionKeysMode { get; set; }

		/// <summary>Sequence sent by the Backspace key.</summary>
		public BackspaceSequence BackspaceSequence { get; set; }

		/// <summary>How a break is sent.</summary>
		public BreakSequence BreakSequence { get; set; }

		/// <summary>Backspace in pasted text is sent as BS instead of DEL.</summary>
		public bool ForceNondestructiveBackspace { get; set; }

		/// <summary>Sent text is also written to the screen.</summary>
		public bool LocalEcho { get; set; }

		/// <summary>Line wrapping at the right margin.</summary>
		public AutoWrapMode AutoWrapMode { get; set; }

		/// <summary>Mode of the cursor keys.</summary>
		public CursorKeyMode CursorKeyMode { get; set; }

		/// <summary>Sequences sent by Home and End.</summary>
		public HomeEndKeysMode HomeEndKeysMode { get; set; }

		/// <summary>Backspace at column 0 moves to the end of the previous row.</summary>
		public bool IsBackspaceWrap { get; set; }

		/// <summary>Sequence sent by Enter and for line ends.</summary>
		public string NewLineSequence { get; set; }

		/// <summary>Colour scheme; each change raises SchemeVersion.</summary>
		public ColorScheme ColorScheme
		{
			get { return colorScheme; }
			set
			{
				colorScheme = value;
				schemeVersion++;
			}
		}

		internal int SchemeVersion
		{
			get { return schemeVersion; }
		}

		internal bool IsVT52KeyMode
		{
			get { return FunctionKeysMode == FunctionKeysMode.VT52; }
		}

		internal bool IsCursorKeyApplication
		{
			get { return CursorKeyMode == CursorKeyMode.Application; }
			set { CursorKeyMode = value ? CursorKeyMode.Application : CursorKeyMode.Normal; }
		}

		internal bool IsRxvt
		{
			get { return HomeEndKeysMode == HomeEndKeysMode.Rxvt; }
		}

		internal bool IsAutoWrap
		{
			get { return AutoWrapMode != AutoWrapMode.Off; }
		}

		internal bool IsDosWrap
		{
			get { return AutoWrapMode == AutoWrapMode.Dos; }
		}

		/// <summary>
		/// The newline string.
		/// </summary>
		internal string OB()
		{
			return NewLineSequence;
		}

		/// <summary>
		/// Wyse 60 keyboard codes of the cursor keys and Home; null when the key is not mapped
		/// here.
		/// </summary>
		internal string KB(ConsoleKey key, ConsoleModifiers modifiers)
		{
			switch (key)
			{
				case ConsoleKey.UpArrow: return "\x0b";
				case ConsoleKey.DownArrow: return "\x0a";
				case ConsoleKey.LeftArrow: return "\x08";
				case ConsoleKey.RightArrow: return "\x0c";
				case ConsoleKey.Home: return (modifiers & ConsoleModifiers.Shift) != 0 ? "\x1b{" : "\x1e";
			}
			return null;
		}

		/// <summary>
		/// Font style of a cell with the given attributes.
		/// </summary>
		internal FontStyle GB(bool italic, ConsoleUnderline underline, bool bold, bool blink)
		{
			FontStyle style = FontStyle.Regular;
			if (bold)
				style |= FontStyle.Bold;
			if (italic)
				style |= FontStyle.Italic;
			if (underline != ConsoleUnderline.None)
				style |= FontStyle.Underline;
			return style;
		}

		/// <summary>
		/// Maps cell colours and attributes through the colour scheme. Monochrome uses grey (white
		/// when bold) on black, or black on grey where the background is the lighter colour; the
		/// other schemes keep the palette indexes.
		/// </summary>
		internal void HB(TerminalPalette palette, bool italic, ConsoleUnderline underline, bool bold, bool blink, ref int fore, ref int back, out FontStyle style)
		{
			style = GB(italic, underline, bold, blink);
			if (colorScheme == ColorScheme.Monochrome)
			{
				bool inverse = palette.GetColor(back).GetBrightness() > palette.GetColor(fore).GetBrightness();
				fore = inverse ? 0 : (bold ? 15 : 7);
				back = inverse ? 7 : 0;
			}
		}

		/// <summary>
		/// Creates a copy of these options.
		/// </summary>
		public TerminalOptions Clone()
		{
			return (TerminalOptions)MemberwiseClone();
		}

		/// <summary>
		/// Returns a checked copy of these options.
		/// </summary>
		internal TerminalOptions Validate()
		{
			if (Columns != null && (Columns.Value <= 0 || Columns.Value >= 1024))
				throw ExceptionTools.CreateArgumentOutOfRangeException("Columns", Columns.Value, "Argument is out of range of valid values.");
			if (Rows != null && (Rows.Value <= 0 || Rows.Value >= 1024))
				throw ExceptionTools.CreateArgumentOutOfRangeException("Rows", Rows.Value, "Argument is out of range of valid values.");
			if (Encoding == null)
				throw new InvalidOperationException("Encoding not specified.");
			if (string.IsNullOrEmpty(TerminalName))
				throw new InvalidOperationException("Terminal name not specified.");
			return Clone();
		}
	}
}
