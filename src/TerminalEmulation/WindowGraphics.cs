using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	///		Represents Windows interactive windows graphics surface upon which 
	///		terminal emulation is drawn.
	/// </summary>
	class WindowGraphics : TerminalGraphics
	{
		readonly Control control;
		readonly IntPtr handle;
		readonly Graphics graphics;
		readonly bool disposeOwner;

		IntPtr hdc;
		IntPtr region;
		readonly Matrix matrix;
		bool disposed;

		/// <summary>
		/// Creates a new Windows forms graphics object for the supplied control.
		/// </summary>
		/// <param name="control">Control to draw on.</param>
		public WindowGraphics(Control control) : this(control.CreateGraphics(), true)
		{
			this.control = control;
			// Only the control constructor sets the handle; without a control, QueryRegion returns
			// an empty array.
			handle = this.control.Handle;
		}

		/// <summary>
		/// Creates new graphics object for the supplied bitmap.
		/// </summary>
		public WindowGraphics(Bitmap bitmap) : this(Graphics.FromImage(bitmap), true)
		{
		}

		/// <summary>
		/// Creates a new Windows forms graphics object for the supplied Graphics object.
		/// </summary>
		/// <param name="graphics">Graphics object to wrap.</param>
		/// <param name="disposeOwner">Whether the Graphics object is disposed with this object.</param>
		[System.Security.SecuritySafeCritical]
		public WindowGraphics(Graphics graphics, bool disposeOwner)
		{
			IsDummy = false;
			this.graphics = graphics;
			this.disposeOwner = disposeOwner;

			// The device context is taken only when NativeMethods.IsWindowsNT is set; otherwise hdc stays zero.
			hdc = NativeMethods.IsWindowsNT ? this.graphics.GetHdc() : IntPtr.Zero;
			if (NativeMethods.IsWindowsNT)
				region = NativeMethods.CreateRectRegion(0, 0, 0, 0);
			matrix = new Matrix();

			NativeMethods.SetTextAlign(hdc, 6);
			NativeMethods.SetBkMode(hdc, 2);
		}

		/// <summary>
		/// Disposes this object and releases resources allocates.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposed)
				return;
			disposed = true;

			if (disposing)
			{
				// The device context is released before the Graphics object is disposed, since it
				// was obtained from it.
				graphics.ReleaseHdc(hdc);
				hdc = IntPtr.Zero;
				if (disposeOwner)
					graphics.Dispose();
			}
			// The region handle is deleted even on the finalizer path because it is an unmanaged
			// handle.
			DeleteRegion();
		}

		[System.Security.SecuritySafeCritical]
		void DeleteRegion()
		{
			if (region != IntPtr.Zero)
			{
				NativeMethods.DeleteObject(region);
				region = IntPtr.Zero;
			}
		}

		public override void FlushCache()
		{
			FlushGdi();
		}

		[System.Security.SecuritySafeCritical]
		void FlushGdi()
		{
			NativeMethods.GdiFlush();
		}

		/// <summary>
		/// Writes a text on the surface at supplied coordinates.
		/// </summary>
		public override void Draw(char c, int x, int y, TerminalFont font, FontStyle style, GdiSolidBrush fore, GdiSolidBrush back)
		{
			if (disposed)
				return;
			font.Draw(null, hdc, c, x, y, style, fore, back);
		}

		/// <summary>
		///		Fills surface's rectangular area with a designed back color.
		/// </summary>
		/// <param name="back">Background color.</param>
		/// <param name="x">Absolute X coordinate.</param>
		/// <param name="y">Absolute Y coordinate.</param>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		public override void Fill(GdiSolidBrush back, int x, int y, int width, int height)
		{
			if (disposed)
				return;
			FillRect(back, x, y, width, height);
		}

		[System.Security.SecuritySafeCritical]
		void FillRect(GdiSolidBrush back, int x, int y, int width, int height)
		{
			NativeMethods.NativeRect rect = new NativeMethods.NativeRect(x, y, width, height);
			NativeMethods.FillRect(hdc, ref rect, back.Handle);
		}

		public override Rectangle[] QueryRegion(
			int x1, int y1, int width, int height, int x2, int y2)
		{
			if (disposed || control == null)
				return new Rectangle[0];
			else
				return ScrollRegion(x1, y1, width, height, x2, y2);
		}

		[System.Security.SecuritySafeCritical]
		Rectangle[] ScrollRegion(int x1, int y1, int width, int height, int x2, int y2)
		{
			Rectangle rect1 = new Rectangle(x1, y1, width, height);
			Rectangle rect2 = new Rectangle(x2, y2, width, height);

			NativeMethods.NativeRect scroll;
			// Overlapping moves along one axis scroll the union of source and target so the
			// vacated area is included.
			if ((x1 == x2 || y1 == y2) && rect1.IntersectsWith(rect2))
			{
				scroll = new NativeMethods.NativeRect(Rectangle.Union(rect2, rect1));
			}
			else
			{
				scroll = new NativeMethods.NativeRect(rect2);
			}

			NativeMethods.ScrollWindowEx(handle, x2 - x1, y2 - y1, IntPtr.Zero, ref scroll,
								region, IntPtr.Zero, (uint)0);
			// Region.FromHrgn copies the handle's contents, so the region handle stays owned by
			// this object.
			using (Region updated = Region.FromHrgn(region))
			{
				RectangleF[] scans = updated.GetRegionScans(matrix);
				Rectangle[] re = new Rectangle[scans.Length];
				for (int i = 0; i < re.Length; i++)
				{
					RectangleF sc = scans[i];
					// Scan rectangles are truncated to whole pixels.
					re[i] = new Rectangle((int)sc.X, (int)sc.Y, (int)sc.Width, (int)sc.Height);
				}
				return re;
			}
		}
	}
}
