/*
 * Holds P/Invoke declarations for user32, gdi32 and gdiplus, grouped constant values, a cached
 * platform check and a RECT-shaped struct. The brush classes use CreateSolidBrush, CreateBitmap,
 * CreatePatternBrush and DeleteObject to own and free their GDI handles. NativeRect is passed by
 * reference to FillRect, ExtTextOutW and ScrollWindowEx. The private constructor keeps the class
 * from being instantiated.
 */
namespace Rebex.TerminalEmulation
{
	using System;
	using System.Runtime.InteropServices;

	using System.Drawing;
	using System.Drawing.Drawing2D;


	/// <summary>
	/// Class that encapsulates calls to a few platform defined methods from user32.dll and gdi32.dll (GDI procedures from Win32 SDK).
	/// </summary>
	internal class NativeMethods
	{
		#region Legacy stuff

		/// text speed optimalisation
		public const int TextOptimizationLimit = 120;
		public const int TextOptimizationMinimum = 15;
		public const int TextOptimizationStep = 20;

		/// buffers size
		public const int SmallBufferSize = 256;
		public const int LargeBufferSize = 1024;

		#region LF_OPTIONS

		public const int FontQualityDefault = 0;
		public const int FontQualityAntialiased = 1;
		public const int FontQualityClearType = 2;
		public const int FontQualityInternal = 3;

		#endregion

		#region CURSOR_SHAPE

		public const int CursorShapePrimary = 1;
		public const int CursorShapeSecondary = 2;

		#endregion

		#region LF_EDGE

		public const int EdgeSunkenOuter = 2;
		public const int EdgeRaisedInner = 4;

		#endregion

		#region BACKGROUND_MODE

		public const int BackgroundModeDefault = 0;
		public const int BackgroundModeOpaque = 2;
		public const int BackgroundModeExtended = 6;

		#endregion

		#region TEXT_ALIGN_MODE

		public const int TextAlignDefault = 0;

		#endregion

		#region WM_CODES

		public const int MessageKillFocus = 8;
		public const int MessageShowWindow = 24;

		#endregion

		#endregion

		#region Pinvokes

		#region User32

		[DllImport("user32.dll")]
		public static extern int ScrollWindowEx(
			IntPtr hWnd,
			int nXAmount,
			int nYAmount,
			IntPtr lpRect,
			ref NativeRect lpClipRect,
			IntPtr hrgnUpdate,
			IntPtr lprcUpdate,
			uint flags);

		[DllImport("user32.dll")]
		public static extern int PostMessage(
			IntPtr hWnd,
			int Msg,
			IntPtr wParam,
			IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern int FillRect(
			IntPtr hDC,
			ref NativeRect rect,
			IntPtr hBrush);

		#region Easy Clipping

		[DllImport("user32.dll")]
		public static extern int GetUpdateRgn(
			IntPtr hWnd,
			IntPtr hRgn,
			[MarshalAs(UnmanagedType.Bool)] bool erase);

		[DllImport("gdi32.dll", EntryPoint = "CreateRectRgn")]
		public static extern IntPtr CreateRectRegion(
			int x1,
			int y1,
			int x2,
			int y2);
		#endregion
		#endregion

		#region Gdi32

		// functions

		[DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(
			IntPtr hDC,
			IntPtr hOldObject);

		/// <summary>
		/// Frees a GDI brush, bitmap or region handle; GdiBrush and GdiPatternBrush call it once
		/// per handle and then set the handle to zero.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern int DeleteObject(
			IntPtr hGdiObject);

		/// <summary>
		/// Passing the first char by ref gives the native side a pointer to a pinned character run,
		/// with text_length counting characters. SetLastError lets callers read a failure code
		/// through Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int ExtTextOutW(
			IntPtr hDC,
			int X,
			int Y,
			int Options,
			ref NativeRect lpTextRect,
			ref Char lpText,
			int text_length,
			IntPtr v_oj);

		[DllImport("gdi32.dll")]
		public static extern int GdiFlush();


		[DllImport("gdi32.dll")]
		public static extern IntPtr CreatePatternBrush(IntPtr hBitmap);

		/// <summary>
		/// The byte array is marshaled as a pointer to its data; GdiPatternBrush calls it with one
		/// plane and one bit per pixel.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern IntPtr CreateBitmap(
			int Width,
			int Height,
			int Planes,
			int BitsPerPixel,
			byte[] array);

		[DllImport("gdi32.dll")]
		public static extern int SetTextColor(
			IntPtr hDC,
			int Color);

		[DllImport("gdi32.dll")]
		public static extern int SetBkColor(
			IntPtr hDC,
			int Color);

		[DllImport("gdi32.dll")]
		public static extern int SetBkMode(
			IntPtr hDC,
			int Color);

		[DllImport("gdi32.dll")]
		public static extern int SetTextAlign(
			IntPtr hDC,
			int align_mode);

		/// <summary>
		/// Takes the 0x00BBGGRR value built by GdiSolidBrush.ToColorRef; for example, pure red
		/// (255, 0, 0) gives 255.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern IntPtr CreateSolidBrush(
			int Color);

		#endregion

		#region GDI+

		[DllImport("gdiplus.dll")]
		internal static extern int GdipSetImagePalette(
			IntPtr image,
			IntPtr hpal);

		#endregion

		#endregion

		private NativeMethods()
		{
		}

		#region System

		/// <summary>
		/// Null until IsWindowsNT is first read; concurrent first reads compute the same value.
		/// </summary>
		private static bool? isWindowsNT;

		public static bool IsWindowsNT
		{
			get
			{
				if (!isWindowsNT.HasValue)
					isWindowsNT = Environment.OSVersion.Platform == PlatformID.Win32NT;
				return isWindowsNT.Value;
			}
		}

		#endregion

		#region Types

		/// <summary>
		/// Fields are declared left, top, right, bottom in sequential struct layout, matching the
		/// Win32 RECT that the by-ref parameters expect.
		/// </summary>
		public struct NativeRect
		{
			#region Private Variables

			private int left;
			private int top;
			private int right;
			private int bottom;

			#endregion

			/// <summary>
			/// Takes a width and height but stores right and bottom edges, so (10, 20, 30, 40)
			/// becomes left 10, top 20, right 40, bottom 60.
			/// </summary>
			public NativeRect(int left, int top, int width, int height)
			{
				this.left = left;
				this.top = top;
				right = left + width;
				bottom = top + height;
			}

			public NativeRect(Rectangle r)
				: this(r.X, r.Y, r.Width, r.Height)
			{
			}

			/// <summary>
			/// Moves all four edges by the same amount, so the width and height stay the same.
			/// </summary>
			public void Offset(int deltaX, int deltaY)
			{
				left += deltaX;
				top += deltaY;
				right += deltaX;
				bottom += deltaY;
			}
		}

		#endregion
	}
}
