/*
 * When NativeMethods.IsWindowsNT is true, creates a one-plane, one-bit-per-pixel bitmap from the
 * given bits and a GDI pattern brush over it. Dispose first deletes the brush handle through the
 * base class, then deletes the bitmap.
 */
namespace Rebex.TerminalEmulation
{
	using System;
	using System.Security;

	internal class GdiPatternBrush : GdiBrush
	{
		private IntPtr bitmapHandle;

		/// <summary>
		/// Creates a new brush based on a bitmap.
		/// </summary>
		[SecuritySafeCritical]
		public GdiPatternBrush(int width, int height, byte[] bits)
		{
			if (NativeMethods.IsWindowsNT)
			{
				bitmapHandle = NativeMethods.CreateBitmap(width, height, 1, 1, bits);

				IntPtr bmp_brush = NativeMethods.CreatePatternBrush(bitmapHandle);
				SetBrush(bmp_brush);
			}
		}

		/// <summary>
		/// Releases unmanaged resources.
		/// </summary>
		[SecuritySafeCritical]
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (bitmapHandle != IntPtr.Zero)
			{
				int i = NativeMethods.DeleteObject(bitmapHandle);
				bitmapHandle = IntPtr.Zero;
			}
		}
	}
}
