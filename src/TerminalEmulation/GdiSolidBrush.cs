namespace Rebex.TerminalEmulation
{
	using System;
	using System.Drawing;
	using System.Security;

	internal class GdiSolidBrush : GdiBrush
	{
		private int colorRef;
		private Color color;

		/// <summary>
		/// Creates a new brush with the specified color.
		/// </summary>
		[SecuritySafeCritical]
		public GdiSolidBrush(Color colorref)
		{
			color = colorref;
			colorRef = ToColorRef(colorref);

			// NT uses a native GDI brush; other platforms fall back to a managed SolidBrush.
			if (NativeMethods.IsWindowsNT)
			{
				IntPtr solidBrush = NativeMethods.CreateSolidBrush(colorRef);
				SetBrush(solidBrush);
			}
			else
			{
				SolidBrush solidBrush = new SolidBrush(color);
				SetBrush(solidBrush);
			}
		}

		private static int ToColorRef(Color colorref)
		{
			// Win32 COLORREF packs red, green and blue into one int as 0x00BBGGRR and drops alpha,
			// for example pure red gives 0x0000FF.
			return (int)colorref.R + ((int)colorref.G << 8) + ((int)colorref.B << 16);
		}

		public int ToArgb()
		{
			return color.ToArgb();
		}

		/// <summary>
		/// Gets the brush ColorRef.
		/// </summary>
		public int ColorRef
		{
			get { return colorRef; }
		}

		/// <summary>
		/// Gets the brush color.
		/// </summary>
		public Color Color
		{
			get { return color; }
		}
	}
}
