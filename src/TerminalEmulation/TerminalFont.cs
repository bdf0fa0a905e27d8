/*
 * Renders single terminal cells in a monospaced font built either from a GDI+ font family or from
 * a raw DOS bitmap font of 256 glyphs. The constructors set up shared state: the cell size in
 * mCharactersArea and the 3x3 line-drawing grid in mX and mY. Load adds per-style fonts plus
 * HFONTs or cached strings, while the DOS constructor adds glyph images as GDI pattern brushes or
 * a 1-bpp atlas. Draw paints one character at a pixel position, through GDI+ when no device
 * context is given and through GDI calls otherwise, where block, shade, quadrant and box
 * characters become filled rectangles; GetCharacterMap emits the same shapes through an NWB image.
 * StartUnmanagedDrawing resets the cached colors and font before a GDI pass, and Dispose and the
 * finalizer release fonts, handles and native memory, except for the shared default instance.
 */
using System;
using System.Globalization;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Represents a monospaced font used to display characters on the terminal screen.
	/// </summary>
	public sealed class TerminalFont : IDisposable
	{
		/// <summary>
		/// Gets the shared default monospaced font.
		/// </summary>
		internal static TerminalFont FontX
		{
			get
			{
				return mFontX;
			}
		}

		/// <summary>
		/// Created once during type initialization through the private constructor, which marks it
		/// so Dispose leaves it alive; FontX hands this same instance to every caller.
		/// </summary>
		private static readonly TerminalFont mFontX = new TerminalFont(true);

		/// <summary>
		/// Builds a 10-point font from the generic monospace family and copies the argument into
		/// mDisposed; with true, Dispose returns at once, so the shared instance stays usable by
		/// all holders.
		/// </summary>
		private TerminalFont(bool spacing)
			: this(FontFamily.GenericMonospace, 10f)
		{
			// must not be disposed
			mDisposed = spacing;
		}

		/// <summary>
		/// Only the family and size of the given font are used, its style is ignored, and unlike
		/// the public constructors the family is not run through IsSupportedFamily.
		/// </summary>
		internal TerminalFont(System.Drawing.Font font)
		{
			Load(new TerminalFontInfo(font.FontFamily, font.Size));
		}

		/// <summary>
		/// Initializes an instance of the <see cref="TerminalFont"/> class with the specified
		/// {familyName, emSize}.
		/// </summary>
		/// <param name="familyName">The name of a supported font family.</param>
		/// <param name="emSize">The size of the font in points.</param>
		/// <exception cref="ArgumentException">The parameter <paramref name="familyName"/> specifies
		/// a font family that is not supported.</exception>
		/// <exception cref="ArgumentException">The parameter <paramref name="familyName"/> specifies
		/// a font family that was not found.</exception>
		public TerminalFont(string familyName, float emSize)
		{
			// The lookup is by name among installed families; a missing family and an unsupported
			// one raise ArgumentExceptions with different messages.
			FontFamily family = GetFontFamily(familyName);
			if (family == null)
				throw new ArgumentException("Font family not found.", "familyName");
			if (!IsSupportedFamily(family))
				throw new ArgumentException("Unsupported font family.", "familyName");
			Load(new TerminalFontInfo(family, emSize));
		}

		/// <summary>
		/// Initializes an instance of the <see cref="TerminalFont"/> class with the specified
		/// {family, emSize}.
		/// </summary>
		/// <param name="family">A <see cref="FontFamily"/> that represents the font family of the
		/// new font.</param>
		/// <param name="emSize">The size of the font in points.</param>
		/// <exception cref="ArgumentException">The parameter <paramref name="family"/> specifies a
		/// font family that is not supported.</exception>
		public TerminalFont(FontFamily family, float emSize)
		{
			if (!IsSupportedFamily(family))
				throw new ArgumentException("Unsupported font family.", "family");
			Load(new TerminalFontInfo(family, emSize));
		}

		/// <summary>
		/// Initializes an instance of the <see cref="TerminalFont"/> class with the specified
		/// {family, emSize, styles}.
		/// </summary>
		/// <param name="info">The <see cref="TerminalFontInfo"/> object that describes the font.</param>
		public TerminalFont(TerminalFontInfo info)
		{
			// A null info falls back to a default TerminalFontInfo instead of throwing.
			if (info == null)
				info = new TerminalFontInfo();
			Load(info);
		}

		/// <summary>
		/// Quadrant masks for the characters '▖' .. '▟'.
		/// </summary>
		private static byte[] fontBitmapMaskCode = { 0x04, 0x08, 0x01, 0x0D, 0x09, 0x07, 0x0B, 0x02,
					0x06, 0x0E };

		/// <summary>
		/// Indexed by a box-drawing character's offset from U+2500; each byte is a mask tested
		/// against the mTbl entries to decide which of the nine grid cells of that character get
		/// the foreground color.
		/// </summary>
		private static readonly byte[] iTbl = { 0x05, 0x05, 0x0A, 0x0A, 0x05, 0x05, 0x0A, 0x0A, 0x05, 0x05, 0x0A,
			0x0A, 0x09, 0x09, 0x09, 0x09, 0x0C, 0x0C, 0x0C, 0x0C, 0x03, 0x03, 0x03, 0x03, 0x06,
			0x06, 0x06, 0x06, 0x0B, 0x0B, 0x0B, 0x0B, 0x0B, 0x0B, 0x0B, 0x0B, 0x0E, 0x0E, 0x0E,
			0x0E, 0x0E, 0x0E, 0x0E, 0x0E, 0x0D, 0x0D, 0x0D, 0x0D, 0x0D, 0x0D, 0x0D, 0x0D, 0x07,
			0x07, 0x07, 0x07, 0x07, 0x07, 0x07, 0x07, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F,
			0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x05, 0x05, 0x0A, 0x0A, 0x55,
			0xAA, 0x19, 0x89, 0x99, 0x4C, 0x8C, 0xCC, 0x13, 0x23, 0x33, 0x46, 0x26, 0x56, 0x1B,
			0xAB, 0xBB, 0x4E, 0xAE, 0xEE, 0x5D, 0x8D, 0xDD, 0x57, 0x27, 0x77, 0x5F, 0xAF, 0xFF,
			0x09, 0x0C, 0x06, 0x03, 0x00, 0x00, 0x00, 0x04, 0x02, 0x01, 0x08, 0x04, 0x02, 0x01,
			0x08, 0x05, 0x0A, 0x05, 0x0A };

		/// <summary>
		/// One byte per cell of the 3x3 grid, in the order Draw and GetCharacterMap visit them:
		/// column by column, top to bottom within each column.
		/// </summary>
		private static readonly byte[] mTbl = { 0x00, 0x04, 0x00, 0x02, 0x0F,
			0x08, 0x00, 0x01, 0x00 };

		/// <summary>
		/// Gets the width of the font in pixels.
		/// </summary>
		public int Width { get { return mCharactersArea.Width; } }

		/// <summary>
		/// Gets the height of the font in pixels.
		/// </summary>
		public int Height { get { return mCharactersArea.Height; } }

		/// <summary>
		/// Gets a <see cref="System.Drawing.Font"/> used to draw normal characters.
		/// </summary>
		internal Font Font
		{
			// Returns the regular-style font in slot 0; it is null when no fonts were loaded, as
			// for instances built from a DOS font.
			get
			{
				if (mFonts == null)
					return null;
				else
				{
					if (mFonts.Length > 0)
						return mFonts[0];
					else
						return null;
				}
			}
		}

		/// <summary>
		/// One pattern brush per glyph byte, built by the DOS constructor on Windows NT and used
		/// only on Draw's device-context path.
		/// </summary>
		private GdiBrush[] mUnmanagedCharacterMaps;

		/// <summary>
		/// 1-bpp atlas of 16 by 16 glyph cells, used when the pattern brushes are not built; Draw
		/// recolors its two palette entries and copies one cell.
		/// </summary>
		private Bitmap mBitmap;
		/// <summary>
		/// Native GDI+ image pointer read by reflection; while it is zero, palette changes go
		/// through the Bitmap.Palette property instead.
		/// </summary>
		private IntPtr mBitmapNativeObject;
		/// <summary>
		/// Native memory handed to GdipSetImagePalette; Draw writes the background color at offset
		/// 8 and the foreground at offset 12.
		/// </summary>
		private IntPtr mBitmapColorMatrices;
		/// <summary>
		/// Last ARGB colors applied to the atlas palette; starting at -1, Draw compares the first
		/// requested colors against this value.
		/// </summary>
		private int mCachedBgColor = -1;
		private int mCachedFgColor = -1;
		/// <summary>
		/// Horizontal pitch of one glyph in the atlas: 16 pixels with spacing, 8 without.
		/// </summary>
		private int mBitmapCellWidth;
		/// <summary>
		/// Cached reflection handle to the private Image field that holds the native image.
		/// </summary>
		private static FieldInfo sNativObjectFieldInfo;

		/// <summary>
		/// Cell size in pixels at origin 0,0; Width, Height and every drawing offset are taken from
		/// it.
		/// </summary>
		private Rectangle mCharactersArea;

		/// <summary>
		/// Set only by the private shared-instance constructor; true makes Dispose return without
		/// releasing anything.
		/// </summary>
		private bool mDisposed;

		/// <summary>
		/// Column boundaries of the line-drawing grid: 0, start of the center line, end of the
		/// center line, and the cell width; mY holds the same for rows.
		/// </summary>
		private int[] mX;
		private int[] mY;

		/// <summary>
		/// Four fonts indexed by the FontStyle Bold and Italic bits (style &amp; 3); slots for
		/// styles not requested share an existing Font object.
		/// </summary>
		private Font[] mFonts;
		/// <summary>
		/// GDI font handles matching mFonts, created on Windows NT only and deleted in Cleanup.
		/// </summary>
		private IntPtr[] mFontsH;

		/// <summary>
		/// Cached one-character strings for codes 0 to 255, so the GDI+ text path does not allocate
		/// a string for each cell.
		/// </summary>
		private string[] mUnicode;

		/// <summary>
		/// Last style code and colors applied to the device context; StartUnmanagedDrawing resets
		/// them so values from an earlier pass are not trusted.
		/// </summary>
		private int mCachedFontFlags;
		private int mCachedForeground;
		private int mCachedBackground;

		/// <summary>
		/// Offset added to text output positions; TerminalFontInfo supplies it in Load.
		/// </summary>
		private Point mDrawOffset;

		/// <summary>
		/// Three 8x8 shade brushes for ░, ▒ and ▓, shared by all instances and created by the first
		/// Load.
		/// </summary>
		private static GdiBrush[] sLineBoxes;

		#region DOS/Native constructors

		/// <summary>
		/// True only for DOS-font instances; it routes Draw through byte encoding and the cached
		/// glyph images.
		/// </summary>
		private bool mNormalCachedInBitmap;
		/// <summary>
		/// IBM437 encoding that maps characters outside printable ASCII to a glyph index; the
		/// one-element arrays let each call reuse the same buffers.
		/// </summary>
		private Encoding mEncodingInt;
		private char[] mOneCharArray;
		private byte[] mEncodingBuffer;

		/// <summary>
		/// Initializes an instance of the <see cref="TerminalFont"/> class using {font}.
		/// </summary>
		/// <param name="font">A native 8x16 font stored in a byte array.</param>
		/// <param name="spacing">A Boolean value determining whether 8-pixel fonts will expand to
		/// 9 pixels wide for line-drawing characters.</param>
		/// <exception cref="ArgumentException">Unrecognized font format.</exception>
		[System.Security.SecuritySafeCritical]
		private TerminalFont(byte[] font, bool spacing)
		{
			if (font == null)
			{
				throw new ArgumentNullException("font");
			}
			// Only 256 glyphs of 16 or 8 rows, one byte per row, are accepted: 4096 bytes give a
			// 16-row cell, 2048 bytes an 8-row cell, each 9 pixels wide with spacing and 8
			// without.
			if (font.Length != 256 * 16 && font.Length != 256 * 8)
			{
				throw new ArgumentException("Unrecognized font format.", "font");
			}
			mNormalCachedInBitmap = true;
			mCharactersArea = new Rectangle(0, 0, spacing ? 9 : 8, font.Length / 256);
			// Each glyph becomes a monochrome pattern brush. Rows take two bytes because the brush
			// bitmap rows are word aligned, so 32 bytes hold up to 16 rows.
			if (NativeMethods.IsWindowsNT)
			{
				GdiBrush img;
				mUnmanagedCharacterMaps = new GdiBrush[256];
				byte[] bytes = new byte[32];
				for (int i = 0; i < 256; ++i)
				{
					for (int x = 0; x < mCharactersArea.Height; ++x)
					{
						byte temp = font[i * mCharactersArea.Height + x];
						// Bits are inverted so that set font pixels become 0, which a monochrome
						// pattern brush paints with the device context's text color;
						// SetUnmanagedColors sets that color to the foreground.
						bytes[x * 2] = (byte)~temp;
						if (mCharactersArea.Width == 9)
						{
							// For codes 0xC0 through 0xDF the ninth column repeats the glyph's
							// rightmost pixel: shifting left by 7 moves bit 0 into the top bit of
							// the second byte. Other codes get 0xFF, which becomes a blank ninth
							// column after inversion.
							if ((i & 0xE0) == 0xC0)
								bytes[x * 2 + 1] = (byte)~(temp << 7);
							else
								bytes[x * 2 + 1] = 0xff;
						}
					}
					img = new GdiPatternBrush(mCharactersArea.Width, mCharactersArea.Height, bytes);
					mUnmanagedCharacterMaps[i] = img;
				}
			}
			else
			{
				// Builds a 1-bpp atlas of 16 columns by 16 rows of glyphs; each cell is
				// mBitmapCellWidth pixels wide and one glyph high.
				PixelFormat format = PixelFormat.Format1bppIndexed;
				Rectangle area = new Rectangle(0, 0, (spacing) ? 256 : 128, mCharactersArea.Height * 16);
				mBitmap = new Bitmap(area.Width, area.Height, format);
				BitmapData bitData = mBitmap.LockBits(area, ImageLockMode.WriteOnly, format);
				IntPtr ptr = bitData.Scan0;
				int dst = 0;
				int dstStep = (spacing) ? 2 : 1;
				// Bytes to skip at the end of each scanline, from past the written glyph bytes up
				// to the stride.
				int dstNewLine = bitData.Stride - bitData.Width / 8;
				int curveDec = mCharactersArea.Height;
				int curveAnd = curveDec - 1;
				// Shift that turns an atlas scanline into a glyph row, dividing by 16 or by 8.
				int heightDiv = (curveDec == 16) ? 4 : 3;

				mBitmapCellWidth = spacing ? 16 : 8;
				for (int y = 0; y < area.Height; ++y)
				{
					int src = (y >> heightDiv) * 16;
					src *= curveDec;
					src += y & curveAnd;
					for (int x = 0; x < area.Width; x += mBitmapCellWidth)
					{
						// With spacing, dstStep 2 leaves every second byte unwritten, which gives
						// each glyph a 16-pixel cell of which Draw copies the first 9.
						Marshal.WriteByte(ptr, dst, font[src]);
						dst += dstStep;
						src += curveDec;
					}
					dst += dstNewLine;
				}
				mBitmap.UnlockBits(bitData);

				// Reads the native GDI+ image pointer from a private field of Image, trying two
				// field names; when neither exists, mBitmapNativeObject stays zero and Draw uses
				// the Palette property.
				sNativObjectFieldInfo = typeof(Image).GetField("nativeObject", BindingFlags.NonPublic | BindingFlags.Instance);
				if (sNativObjectFieldInfo == null)
					sNativObjectFieldInfo = typeof(Image).GetField("nativeImage", BindingFlags.NonPublic | BindingFlags.Instance);
				if (sNativObjectFieldInfo != null)
				{
					object value = sNativObjectFieldInfo.GetValue(mBitmap);
					if (value is IntPtr)
						mBitmapNativeObject = (IntPtr)value;
					// Allocates 16 bytes for the palette passed to GdipSetImagePalette: the two
					// ints written here come first, followed by the two colors Draw writes later.
					mBitmapColorMatrices = Marshal.AllocHGlobal(16);
					Marshal.WriteInt32(mBitmapColorMatrices, 0, 0);
					Marshal.WriteInt32(mBitmapColorMatrices, 4, 2);
				}

				mCachedBgColor = -1;
				mCachedFgColor = -1;
			}

			// Draw uses this to turn a non-ASCII char into the single byte that indexes the glyph.
			mEncodingInt = EncodingTools.GetEncoding("IBM437");
			mOneCharArray = new char[1];
			mEncodingBuffer = new byte[1];
		}

		/// <summary>
		/// Initializes an instance of the <see cref="TerminalFont"/> class using a native 8x16
		/// font stored in a byte array.
		/// </summary>
		/// <param name="font">A native 8x16 font stored in a byte array.</param>
		public static TerminalFont FromDosFont(byte[] font)
		{
			// Spacing defaults to true, so 8-pixel glyphs are drawn in 9-pixel cells.
			return new TerminalFont(font, true);
		}

		/// <summary>
		/// Initializes an instance of the <see cref="TerminalFont"/> class using a native 8x16
		/// font stored in a byte array and a spacing mode.
		/// </summary>
		/// <param name="font">A native 8x16 font stored in a byte array.</param>
		/// <param name="spacing">A Boolean value determining whether 8-pixel fonts will expand to
		/// 9 pixels wide for line-drawing characters.</param>
		public static TerminalFont FromDosFont(byte[] font, bool spacing)
		{
			return new TerminalFont(font, spacing);
		}

		#endregion

		#region Family and supported check

		/// <summary>
		/// Scans the installed families and returns the first whose name equals familyName,
		/// ignoring case under the invariant culture; it returns null when none matches and throws
		/// for a null name.
		/// </summary>
		internal static FontFamily GetFontFamily(string familyName)
		{
			if (familyName == null)
				throw new ArgumentNullException("familyName");
			FontFamily[] families = FontFamily.Families;
			foreach (FontFamily family in families)
			{
				if (string.Compare(familyName, family.Name, true, CultureInfo.InvariantCulture) == 0)
					return family;
			}
			return null;
		}

		/// <summary>
		/// Indicates whether a font family is supported by this class.
		/// </summary>
		/// <param name="familyName">The font family to check for support.</param>
		/// <returns>True if the font family is supported by this class.</returns>
		public static bool IsSupportedFamily(string familyName)
		{
			FontFamily family = GetFontFamily(familyName);
			if (family == null)
				return false;
			return IsSupportedFamily(family);
		}

		/// <summary>
		/// Indicates whether a font family is supported by this class.
		/// </summary>
		/// <param name="family">A <see cref="FontFamily"/> object to check for support.</param>
		/// <returns>True if the font family is supported by this class.</returns>
		/// <exception cref="ArgumentNullException">parameter {family} is null.</exception>
		public static bool IsSupportedFamily(FontFamily family)
		{
			if (family == null)
				throw new ArgumentNullException("family");
			// A family counts as supported when it has a regular style, which Load always creates
			// in slot 0.
			return family.IsStyleAvailable(FontStyle.Regular);
		}

		#endregion

		#region Box line initialization

		/// <summary>
		/// Makes an 8x8 pattern brush that alternates evenRows and oddRows; each row takes two
		/// bytes for word alignment, and only the first is set because the pattern is 8 pixels
		/// wide.
		/// </summary>
		private static GdiBrush CreateShadeImage(byte evenRows, byte oddRows)
		{
			byte[] bits = new byte[16];
			for (int y = 0; y < 8; ++y)
			{
				if ((y & 1) == 0)
					bits[y * 2] = evenRows;
				else
					bits[y * 2] = oddRows;
			}
			return new GdiPatternBrush(8, 8, bits);
		}

		#endregion

		#region Private initialization

		private void Load(TerminalFontInfo info)
		{
			FontFamily family = info.Family;
			float size = info.FontSize;
			SizeF spacing;
			SizeF charScale;
			// J is called for its three outputs: spacing and charScale adjust the measured cell
			// below, and the offset shifts text positions in Draw.
			info.J(out spacing, out charScale, out mDrawOffset);
			bool bold = (info.Styles & TerminalFontStyles.Bold) != 0;
			bool italic = (info.Styles & TerminalFontStyles.Italic) != 0;
			// Slots follow the FontStyle bits: 0 regular, 1 bold, 2 italic, 3 bold italic. A style
			// not requested in info reuses an existing Font, so slot 3 holds the boldest and most
			// slanted font available.
			mFonts = new Font[4];
			mFonts[0] = new Font(family, size, FontStyle.Regular);
			if (bold)
				mFonts[1] = new Font(family, size, FontStyle.Bold);
			else
				mFonts[1] = mFonts[0];
			if (italic)
				mFonts[2] = new Font(family, size, FontStyle.Italic);
			else
				mFonts[2] = mFonts[0];
			if (bold && italic)
				mFonts[3] = new Font(family, size, FontStyle.Bold | FontStyle.Italic);
			else if (bold)
				mFonts[3] = mFonts[1];
			else
				mFonts[3] = mFonts[2];

			// On NT each style gets a GDI handle for ExtTextOutW; elsewhere single-character
			// strings are cached for the GDI+ DrawString path.
			if (NativeMethods.IsWindowsNT)
			{
				mFontsH = new IntPtr[4];
				for (int i = 0; i < 4; ++i)
					mFontsH[i] = mFonts[i].ToHfont();
			}
			else
			{
				mUnicode = new string[256];
				for (int i = 0; i < mUnicode.Length; ++i)
					mUnicode[i] = ((char)i).ToString();
			}

			// The shade brushes are static and built once, by whichever instance loads first.
			if (sLineBoxes == null)
			{
				sLineBoxes = new GdiBrush[3];
				sLineBoxes[0] = CreateShadeImage(0xEE, 0xBB);
				sLineBoxes[1] = CreateShadeImage(0x55, 0xAA);
				sLineBoxes[2] = CreateShadeImage(0x11, 0x44);
			}

			string familyName = mFonts[0].Name;
			int width;
			int height;
			using (Bitmap bmp = new Bitmap(32, 32))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					// Averages the width of three wide letters in the slot-3 font so the cell fits
					// the widest style, and floors both sides at 4 pixels. Example: a measured
					// 30x15 with zero spacing and unit scale gives a 10x15 cell.
					string measure = "WMH";
					SizeF sizef = g.MeasureString(measure, mFonts[3]);
					width = (int)((sizef.Width / measure.Length + spacing.Width) * charScale.Width);
					height = (int)((sizef.Height + spacing.Height) * charScale.Height);
					width = Math.Max(width, 4);
					height = Math.Max(height, 4);
					mCharactersArea = new Rectangle(0, 0, width, height);
				}
			}

			// line drawing
			int lineWidth = Math.Max(1, Math.Min(width, height) / 7);
			// Line thickness is a seventh of the smaller side and at least 1, and the odd pixel
			// falls before the center. Example: a 9x16 cell gives thickness 1, smallPart 1 and
			// bigPart 0, so mX = {0, 3, 4, 9} and mY = {0, 7, 8, 16}.
			int smallPart = lineWidth / 2 + (lineWidth & 1);
			int bigPart = lineWidth / 2;

			int half;
			half = width / 2;
			mX = new int[4];
			mX[0] = 0;
			mX[1] = half - smallPart;
			mX[2] = half + bigPart;
			mX[3] = width;

			half = height / 2;
			mY = new int[4];
			mY[0] = 0;
			mY[1] = half - smallPart;
			mY[2] = half + bigPart;
			mY[3] = height;
		}

		/// <summary>
		/// Call this before each GDI drawing pass; resetting the caches makes the next Draw select
		/// its font and set its colors instead of trusting values cached for an earlier device
		/// context.
		/// </summary>
		internal void StartUnmanagedDrawing()
		{
			mCachedFontFlags = -1;
			mCachedForeground = -1;
			mCachedBackground = -1;
		}

		[System.Security.SecuritySafeCritical]
		private void SetUnmanagedColors(IntPtr hdc, int foreground, int background)
		{
			if (mCachedForeground != foreground)
			{
				NativeMethods.SetTextColor(hdc, foreground);
				mCachedForeground = foreground;
			}
			if (mCachedBackground != background)
			{
				NativeMethods.SetBkColor(hdc, background);
				mCachedBackground = background;
			}
		}


		/// <summary>
		/// Paints ch into the cell at x, y. With a zero hdc it draws on g through GDI+; otherwise
		/// it uses GDI calls on hdc, filling block, shade, quadrant and box-drawing characters as
		/// rectangles and sending other characters through the DOS glyph brushes or ExtTextOutW.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		internal void Draw(Graphics g, IntPtr hdc, char ch, int x, int y, FontStyle style, GdiSolidBrush brushFg,
			GdiSolidBrush brushBg)
		{
			if (brushFg == null)
				throw new InvalidOperationException("Foreground brush cannot be null.");
			if (brushBg == null)
				throw new InvalidOperationException("Background brush cannot be null.");
			byte c = 0;
			// DOS fonts index glyphs by byte. Printable ASCII maps directly and other chars go
			// through IBM437; the buffer is zeroed first so that no byte left from an earlier char
			// is reused.
			if (mNormalCachedInBitmap)
			{
				if (ch >= ' ' && ch < 127)
					c = (byte)ch;
				else
				{
					mEncodingBuffer[0] = 0;
					mOneCharArray[0] = ch;
					mEncodingInt.GetBytes(mOneCharArray, 0, 1, mEncodingBuffer, 0);
					c = mEncodingBuffer[0];
				}
			}

			if (hdc == IntPtr.Zero)
			{
				if (mNormalCachedInBitmap)
				{
					Color bColor = brushBg.Color;
					int bg = bColor.ToArgb();
					Color fColor = brushFg.Color;
					int fg = fColor.ToArgb();
					// The atlas palette is rewritten only when a color changes, because every
					// glyph shares the same two entries.
					if (mCachedBgColor != bg || mCachedFgColor != fg)
					{
						mCachedBgColor = bg;
						mCachedFgColor = fg;
						if (mBitmapNativeObject != IntPtr.Zero)
						{
							Marshal.WriteInt32(mBitmapColorMatrices, 8, bg);
							Marshal.WriteInt32(mBitmapColorMatrices, 12, fg);
							NativeMethods.GdipSetImagePalette(mBitmapNativeObject, mBitmapColorMatrices);
						}
						else
						{
							ColorPalette palette = mBitmap.Palette;
							palette.Entries[0] = bColor;
							palette.Entries[1] = fColor;
							mBitmap.Palette = palette;
						}
					}

					// Finds the glyph in the 16x16 atlas from its low and high nibble. Example: c
					// = 0x41 with 16-row glyphs and spacing gives source x = 1*16 = 16 and y =
					// 4*16 = 64.
					int height = mCharactersArea.Height;
					Rectangle srcRect = new Rectangle(
						(c & 0x0F) * mBitmapCellWidth,
						(c >> 4) * height,
						mCharactersArea.Width,
						height
						);
					g.DrawImage(mBitmap, x, y, srcRect, GraphicsUnit.Pixel);
				}
				else
				{
					// The Bold and Italic bits pick the font slot; the cell is cleared to the
					// background through a clip before any text is drawn.
					int code = (int)style;
					int index = code & 3;
					Font font = mFonts[index];
					RectangleF rect = new RectangleF(x, y, mCharactersArea.Width, mCharactersArea.Height);

					g.SetClip(rect);
					g.Clear(brushBg.Color);
					g.ResetClip();
					if (ch != ' ')
					{
						string s;
						// Codes up to 255 use the cached strings; higher chars allocate a new one.
						if (ch <= 255)
							s = mUnicode[(int)ch];
						else
							s = ch.ToString();
						g.DrawString(s, font, brushFg.Brush, rect, StringFormat.GenericTypographic);
					}
				}
			}
			else
			{
				NativeMethods.NativeRect r = new NativeMethods.NativeRect(x, y, mCharactersArea.Width, mCharactersArea.Height);
				// The glyph-brush path skips space and '█', which the switch below draws as plain
				// fills. Underline here is a 1-pixel line at 14/16 of the height, row 14 in a
				// 16-row cell.
				if (mNormalCachedInBitmap && ch != ' ' && ch != '█')
				{
					SetUnmanagedColors(hdc, brushFg.ColorRef, brushBg.ColorRef);
					NativeMethods.FillRect(hdc, ref r, mUnmanagedCharacterMaps[c].Handle);
					if ((style & FontStyle.Underline) != 0)
					{
						r = new NativeMethods.NativeRect(x, y + mCharactersArea.Height * 14 / 16, mCharactersArea.Width, 1);
						NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
					}
				}
				else
				{
					char key = ch;
					// Every char from U+2500 to U+257F collapses to one case that draws it from
					// its iTbl mask.
					if (ch >= '─' && ch <= '╿')
						key = '─';
					switch (key)
					{
						// A space only fills the background. With underline or strikeout it breaks
						// out to the shared path below, which draws no glyph for a space but can
						// add the underline.
						case ' ':
							{
								NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
								if ((style & (FontStyle.Underline | FontStyle.Strikeout)) == 0)
									return;
								break;
							}
						case '_':
							// In cells shorter than 16 rows an underscore becomes a 1-pixel line
							// on the bottom row, one pixel short of the cell width; taller cells
							// draw it as text.
							if (mCharactersArea.Height < 16)
							{
								NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
								r = new NativeMethods.NativeRect(0, (mCharactersArea.Height - 1), mCharactersArea.Width - 1, 1);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
								return;
							}
							break;
						case '▀':
							r = new NativeMethods.NativeRect(0, 0, mCharactersArea.Width, mCharactersArea.Height / 2);
							r.Offset(x, y);
							NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
							r = new NativeMethods.NativeRect(0, mCharactersArea.Height / 2, mCharactersArea.Width,
								mCharactersArea.Height - mCharactersArea.Height / 2);
							r.Offset(x, y);
							NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
							return;

						case '▄':
						case '▃':
						case '▂':
						case '▁':
						case '▅':
						case '▆':
						case '▇':
							{
								// For the lower blocks, the distance from '█' in eighths is the
								// background height at the top. Example: '▄' is 4 below '█', so in
								// a 16-row cell rows 0 to 7 get the background and rows 8 to 15
								// the foreground; '▁' gives 7, which leaves 14 rows of background.
								int a = '█' - ch;
								a = a * mCharactersArea.Height / 8;
								r = new NativeMethods.NativeRect(0, 0, mCharactersArea.Width, a);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
								r = new NativeMethods.NativeRect(0, a, mCharactersArea.Width, mCharactersArea.Height - a);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
								return;
							}
						case '█':
							{
								NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
								return;
							}
						case '▌':
						case '▍':
						case '▎':
						case '▏':
						case '▉':
						case '▊':
						case '▋':
							{
								// For the left blocks, the distance from '▐' in eighths is the
								// foreground width. Example: '▌' gives 4, half the cell; '▉' gives
								// 7, which in a 9-pixel cell is 63/8 = 7 pixels.
								int a = '▐' - ch;
								a = a * mCharactersArea.Width / 8;
								r = new NativeMethods.NativeRect(0, 0, a, mCharactersArea.Height);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
								r = new NativeMethods.NativeRect(a, 0, mCharactersArea.Width - a, mCharactersArea.Height);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
								return;
							}
						case '▐':
							r = new NativeMethods.NativeRect(0, 0, mCharactersArea.Width / 2, mCharactersArea.Height);
							r.Offset(x, y);
							NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
							r = new NativeMethods.NativeRect(mCharactersArea.Width / 2, 0, mCharactersArea.Width - mCharactersArea.Width / 2,
								mCharactersArea.Height);
							r.Offset(x, y);
							NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
							return;

						case '░':
						case '▒':
						case '▓':
							SetUnmanagedColors(hdc, brushFg.ColorRef, brushBg.ColorRef);
							// The shade brushes are indexed from U+2591 and painted with the text
							// and background colors set just before.
							NativeMethods.FillRect(hdc, ref r, sLineBoxes[ch - 0x2591].Handle);
							return;
						case '▔':
							{
								// The foreground band is Height/8 rows tall, 2 rows in a 16-row
								// cell, and the rest of the cell is background.
								int a = 1;
								a = a * mCharactersArea.Height / 8;
								r = new NativeMethods.NativeRect(0, 0, mCharactersArea.Width, a);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
								r = new NativeMethods.NativeRect(0, a, mCharactersArea.Width, mCharactersArea.Height - a);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
								return;
							}
						case '▕':
							{
								// The background covers 7/8 of the width, 7 pixels of a 9-pixel
								// cell, and the remaining column is foreground.
								int a = 7;
								a = a * mCharactersArea.Width / 8;
								r = new NativeMethods.NativeRect(0, 0, a, mCharactersArea.Height);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
								r = new NativeMethods.NativeRect(a, 0, mCharactersArea.Width - a, mCharactersArea.Height);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
								return;
							}
						case '▖':
						case '▗':
						case '▘':
						case '▙':
						case '▚':
						case '▛':
						case '▜':
						case '▝':
						case '▞':
						case '▟':
							{
								// The mask is indexed from U+2596; bits 1, 2, 4 and 8 paint the
								// top-left, top-right, bottom-left and bottom-right quadrants in
								// the foreground. When a side is odd, the right and bottom
								// quadrants take the extra pixel.
								int mask = fontBitmapMaskCode[ch - 9622];
								int hw = mCharactersArea.Width / 2;
								int hh = mCharactersArea.Height / 2;
								for (int i = 1; i <= 8; i <<= 1)
								{
									IntPtr br;
									if ((mask & i) != 0)
										br = brushFg.Handle;
									else
										br = brushBg.Handle;
									switch (i)
									{
										case 1:
											r = new NativeMethods.NativeRect(0, 0, hw, hh);
											r.Offset(x, y);
											NativeMethods.FillRect(hdc, ref r, br);
											break;
										case 2:
											r = new NativeMethods.NativeRect(hw, 0, mCharactersArea.Width - hw, hh);
											r.Offset(x, y);
											NativeMethods.FillRect(hdc, ref r, br);
											break;
										case 4:
											r = new NativeMethods.NativeRect(0, hh, hw, mCharactersArea.Height - hh);
											r.Offset(x, y);
											NativeMethods.FillRect(hdc, ref r, br);
											break;
										case 8:
											r = new NativeMethods.NativeRect(hw, hh, mCharactersArea.Width - hw, mCharactersArea.Height - hh);
											r.Offset(x, y);
											NativeMethods.FillRect(hdc, ref r, br);
											break;
									}
								}
								return;
							}
						case '■':
							{
								// Background fill, then a foreground square half the cell size,
								// inset by a quarter of the cell on each axis.
								NativeMethods.FillRect(hdc, ref r, brushBg.Handle);
								r = new NativeMethods.NativeRect(mCharactersArea.Width / 4, mCharactersArea.Height / 4,
									   mCharactersArea.Width / 2, mCharactersArea.Height / 2);
								r.Offset(x, y);
								NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
								return;
							}
						case '─':
							{
								// Visits the 3x3 grid column by column; cnt = i*3 + j picks the
								// mTbl byte, and a cell gets the foreground when that byte shares
								// a bit with the character's mask.
								int mask = iTbl[ch - 9472];
								int cnt = 0;
								for (int i = 0; i < 3; ++i)
								{
									for (int j = 0; j < 3; ++j)
									{
										IntPtr br;
										if ((mTbl[cnt] & mask) != 0)
											br = brushFg.Handle;
										else
											br = brushBg.Handle;
										r = new NativeMethods.NativeRect(mX[i], mY[j], mX[i + 1] - mX[i], mY[j + 1] - mY[j]);
										r.Offset(x, y);
										NativeMethods.FillRect(hdc, ref r, br);
										++cnt;
									}
								}
								return;
							}
					}

					// Remaining characters are text; the output x is the cell's horizontal center
					// plus the draw offset.
					SetUnmanagedColors(hdc, brushFg.ColorRef, brushBg.ColorRef);
					int xx = x + mDrawOffset.X + mCharactersArea.Width / 2;
					int yy = y + mDrawOffset.Y;
					int code = (int)style;
					int index = code & 3;
					if (ch != ' ')
					{
						// The font is reselected only when the full style code changes. Code also
						// carries the underline and strikeout bits, so changes to those reselect
						// too, while index keeps only Bold and Italic.
						if (mCachedFontFlags != code)
						{
							mCachedFontFlags = code;
							NativeMethods.SelectObject(hdc, mFontsH[index]);
						}

						NativeMethods.ExtTextOutW(hdc, xx, yy, 6, ref r, ref ch, 1, IntPtr.Zero);
					}

					// Bit 4 is FontStyle.Underline. Cells of 16 or more rows with GDI fonts draw
					// '_' twice in the regular font, a fifth of the width left and right of the
					// text position, then reselect the style font; other cells get a 1-pixel line
					// on the bottom row. Example: a 10-pixel cell gives off 2, so the underscores
					// sit 2 pixels either side of center.
					if ((code & 4) != 0)
					{
						if (mCharactersArea.Height >= 16 && mFontsH != null)
						{
							mCachedFontFlags = code;
							if (mCachedFontFlags != 0)
							{
								NativeMethods.SelectObject(hdc, mFontsH[0]);
							}

							NativeMethods.SetBkMode(hdc, 1);
							ch = '_';

							int off = mCharactersArea.Width / 5;
							xx -= off;
							NativeMethods.ExtTextOutW(hdc, xx, yy, 4, ref r, ref ch, 1, IntPtr.Zero);
							xx += off * 2;
							NativeMethods.ExtTextOutW(hdc, xx, yy, 4, ref r, ref ch, 1, IntPtr.Zero);
							NativeMethods.SetBkMode(hdc, 2);

							if (mCachedFontFlags != 0)
							{
								NativeMethods.SelectObject(hdc, mFontsH[index]);
							}
						}
						else
						{
							r = new NativeMethods.NativeRect(0, (mCharactersArea.Height - 1), mCharactersArea.Width, 1);
							r.Offset(x, y);
							NativeMethods.FillRect(hdc, ref r, brushFg.Handle);
						}
					}
				}
			}
		}

		/// <summary>
		/// managed is false when called from the finalizer; Font and Bitmap objects are then left
		/// alone, but GDI font handles, glyph brushes and the native palette memory are still
		/// freed. Each field is reset after release.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		private void Cleanup(bool managed)
		{
			for (int i = 0; i < 4; ++i)
			{
				if (managed)
				{
					if (mFonts != null && mFonts[i] != null)
					{
						mFonts[i].Dispose();
						mFonts[i] = null;
					}
				}

				if (mFontsH != null)
				{
					if (mFontsH[i] != IntPtr.Zero)
					{
						NativeMethods.DeleteObject(mFontsH[i]);
						mFontsH[i] = IntPtr.Zero;
					}
				}
			}

			if (mUnmanagedCharacterMaps != null)
			{
				for (int i = 0; i < mUnmanagedCharacterMaps.Length; ++i)
					mUnmanagedCharacterMaps[i].Dispose();
				mUnmanagedCharacterMaps = null;
			}
			if (managed)
			{
				if (mBitmap != null)
				{
					mBitmap.Dispose();
					mBitmap = null;
					mBitmapNativeObject = IntPtr.Zero;
				}
			}

			if (mBitmapColorMatrices != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(mBitmapColorMatrices);
				mBitmapColorMatrices = IntPtr.Zero;
			}
		}


		#endregion

		#region Interop methods

		/// <summary>
		/// Produces the same rectangle-drawn characters as Draw's GDI path by passing each
		/// rectangle and ARGB color to image.A. It returns false without drawing for any other
		/// character, including ordinary text.
		/// </summary>
		internal bool GetCharacterMap(NWB image, char ch, int x, int y, GdiSolidBrush brushFg, GdiSolidBrush brushBg)
		{
			int cf = brushFg.ToArgb();
			int cb = brushBg.ToArgb();
			char key = ch;
			if (ch >= '─' && ch <= '╿')
				key = '─';
			switch (key)
			{
				case ' ':
					image.A(x, y, mCharactersArea.Width, mCharactersArea.Height, brushBg.ToArgb());
					return true;
				case '─':
					{
						int mask = iTbl[ch - 9472];
						int cnt = 0;
						for (int i = 0; i < 3; ++i)
						{
							for (int j = 0; j < 3; ++j)
							{
								int color;
								if ((mTbl[cnt] & mask) != 0)
									color = cf;
								else
									color = cb;
								image.A(x + mX[i], y + mY[j],
									mX[i + 1] - mX[i], mY[j + 1] - mY[j], color);
								++cnt;
							}
						}
						return true;
					}
				case '▀':
					image.A(x, y, mCharactersArea.Width, mCharactersArea.Height / 2, brushFg.ToArgb());
					image.A(x, y + mCharactersArea.Height / 2, mCharactersArea.Width,
						mCharactersArea.Height - mCharactersArea.Height / 2, brushBg.ToArgb());
					return true;
				case '▁':
				case '▂':
				case '▃':
				case '▄':
				case '▅':
				case '▆':
				case '▇':
					{
						int a = '█' - ch;
						a = a * mCharactersArea.Height / 8;
						image.A(x, y, mCharactersArea.Width, a, brushBg.ToArgb());
						image.A(x, y + a, mCharactersArea.Width, mCharactersArea.Height - a, brushFg.ToArgb());
						return true;
					}
				case '█':
					image.A(x, y, mCharactersArea.Width, mCharactersArea.Height, brushFg.ToArgb());
					return true;
				case '▉':
				case '▊':
				case '▋':
				case '▌':
				case '▍':
				case '▎':
				case '▏':
					{
						int a = '▐' - ch;
						a = a * mCharactersArea.Width / 8;
						image.A(x, y, a, mCharactersArea.Height, brushFg.ToArgb());
						image.A(x + a, y, mCharactersArea.Width - a, mCharactersArea.Height, brushBg.ToArgb());
						return true;
					}
				case '▐':
					image.A(x, y, mCharactersArea.Width / 2, mCharactersArea.Height, brushBg.ToArgb());
					image.A(x + mCharactersArea.Width / 2, y, mCharactersArea.Width - mCharactersArea.Width / 2,
						 mCharactersArea.Height, brushFg.ToArgb());
					return true;
				case '░':
				case '▒':
				case '▓':
					image.A(x, y, mCharactersArea.Width, mCharactersArea.Height, brushBg.ToArgb());
					// Shades are drawn as a background fill followed by the foreground with
					// reduced alpha: p is 1, 2 or 3 and the alpha is p*A/4. Example: an opaque
					// foreground gives alphas 63, 127 and 191 for ░, ▒ and ▓.
					int p = ch - 0x2590;
					Color fc = brushFg.Color;
					int f = ((p * fc.A >> 2) << 24) + (fc.R << 16) + (fc.G << 8) + fc.B;
					image.A(x, y, mCharactersArea.Width, mCharactersArea.Height, f);
					return true;
				case '▔':
					{
						int a = 1;
						a = a * mCharactersArea.Height / 8;
						image.A(x, y, mCharactersArea.Width, a, brushFg.ToArgb());
						image.A(x, y + a, mCharactersArea.Width, mCharactersArea.Height - a, brushBg.ToArgb());
						return true;
					}
				case '▕':
					{
						int a = 7;
						a = a * mCharactersArea.Width / 8;
						image.A(x, y, a, mCharactersArea.Height, brushBg.ToArgb());
						image.A(x + a, y, mCharactersArea.Width - a, mCharactersArea.Height, brushFg.ToArgb());
						return true;
					}
				case '▖':
				case '▗':
				case '▘':
				case '▙':
				case '▚':
				case '▛':
				case '▜':
				case '▝':
				case '▞':
				case '▟':
					{
						int mask = fontBitmapMaskCode[ch - 9622];
						int hw = mCharactersArea.Width / 2;
						int hh = mCharactersArea.Height / 2;
						for (int i = 1; i <= 8; i <<= 1)
						{
							int color;
							if ((mask & i) != 0)
								color = cf;
							else
								color = cb;
							switch (i)
							{
								case 1:
									image.A(x, y, hw, hh, color);
									break;
								case 2:
									image.A(x + hw, y, mCharactersArea.Width - hw, hh, color);
									break;
								case 4:
									image.A(x, y + hh, hw, mCharactersArea.Height - hh, color);
									break;
								case 8:
									image.A(x + hw, y + hh, mCharactersArea.Width - hw,
										mCharactersArea.Height - hh, color);
									break;
							}
						}
						return true;
					}
				case '■':
					image.A(x, y, mCharactersArea.Width, mCharactersArea.Height, brushBg.ToArgb());
					image.A(x + mCharactersArea.Width / 4, y + mCharactersArea.Height / 4,
						 mCharactersArea.Width / 2, mCharactersArea.Height / 2, brushFg.ToArgb());
					return true;
			}
			return false;

		}
		#endregion

		/// <summary>
		/// Sets the cell size from the SizeF returned by source.A(), floored at 4 pixels per side,
		/// and rebuilds mX and mY with the same thickness rule as Load.
		/// </summary>
		private void GetMetrics(OWB source)
		{
			SizeF cf = source.A();
			int width = Math.Max((int)cf.Width, 4);
			int height = Math.Max((int)cf.Height, 4);
			mCharactersArea = new Rectangle(0, 0, width, height);

			// line drawing
			int lineWidth = Math.Max(1, Math.Min(width, height) / 7);
			int smallPart = lineWidth / 2 + (lineWidth & 1);
			int bigPart = lineWidth / 2;

			int half;
			half = width / 2;
			mX = new int[4];
			mX[0] = 0;
			mX[1] = half - smallPart;
			mX[2] = half + bigPart;
			mX[3] = width;

			half = height / 2;
			mY = new int[4];
			mY[0] = 0;
			mY[1] = half - smallPart;
			mY[2] = half + bigPart;
			mY[3] = height;
		}

		#region Dispose pattern

		/// <summary>
		/// Disposes the object.
		/// </summary>
		public void Dispose()
		{
			// do not dispose base instance
			if (mDisposed)
				return;

			// release managed and unmanaged resources
			Cleanup(true);

			// prevent the GC from calling the destructor
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Destructs the object.
		/// </summary>
		~TerminalFont()
		{
			// Frees only what Cleanup(false) handles; an instance that went through Dispose never
			// gets here, because Dispose suppresses finalization.
			Cleanup(false);
		}

		#endregion
	}
}
