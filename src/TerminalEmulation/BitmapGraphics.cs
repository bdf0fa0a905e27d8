using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	///		Represents GDI+ graphics surface upon which terminal emulation is drawn.
	/// </summary>
	class BitmapGraphics : TerminalGraphics
	{
		readonly Control control;
		Graphics graphics;
		readonly bool disposeOwner;
		bool disposed;
		Bitmap cache;
		Graphics cacheGraphics;
		object syncRoot;

		/// <summary>
		/// Creates a new Windows forms graphics object for the supplied control.
		/// </summary>
		/// <param name="ctrl">Control to draw on.</param>
		public BitmapGraphics(Control ctrl)
		{
			graphics = ctrl.CreateGraphics();
			disposeOwner = true;
			// The cache bitmap is at least 320 x 240 pixels even for a smaller or zero-sized
			// control.
			cache = new Bitmap(Math.Max(ctrl.Width, 320), Math.Max(ctrl.Height, 240), PixelFormat.Format32bppArgb);
			cacheGraphics = Graphics.FromImage(cache);
			cacheGraphics.SmoothingMode = SmoothingMode.HighSpeed;
			cacheGraphics.TextRenderingHint = TextRenderingHint.SystemDefault;

			control = ctrl;
			control.SizeChanged += OnControlSizeChanged;

			syncRoot = new object();
		}

		/// <summary>
		/// Creates new graphics object for the supplied bitmap.
		/// </summary>
		public BitmapGraphics(Bitmap bitmap) : this(Graphics.FromImage(bitmap), true)
		{
		}

		/// <summary>
		/// Creates a new Windows forms graphics object for the supplied Graphics object.
		/// </summary>
		/// <param name="g">Graphics object to wrap.</param>
		/// <param name="disposeOwner">Whether the Graphics object is disposed with this object.</param>
		public BitmapGraphics(Graphics g, bool disposeOwner)
		{
			IsDummy = false;
			graphics = g;
			this.disposeOwner = disposeOwner;
			graphics.SmoothingMode = SmoothingMode.HighSpeed;
			graphics.TextRenderingHint = TextRenderingHint.SystemDefault;

			syncRoot = new object();
		}

		void OnControlSizeChanged(object sender, EventArgs e)
		{
			lock (syncRoot)
			{
				// Only the control constructor creates a cache; other surfaces ignore size
				// changes.
				if (disposed || cache == null)
					return;

				graphics.Dispose();
				// A new Graphics is needed because the old one keeps the control's previous size.
				graphics = control.CreateGraphics();
			}
		}

		public override void Resize(int width, int height)
		{
			lock (syncRoot)
			{
				if (cache == null)
					return;

				// Old cache contents are discarded; the new bitmap starts blank and must be
				// repainted.
				cacheGraphics.Dispose();
				cache.Dispose();
				Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
				Graphics bitmapGraphics = Graphics.FromImage(bitmap);
				cache = bitmap;
				cacheGraphics = bitmapGraphics;
			}
		}

		/// <summary>
		/// Releases resources allocates.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposed)
				return;
			disposed = true;

			if (disposing && control != null)
				control.SizeChanged -= OnControlSizeChanged;

			if (disposing && disposeOwner)
			{
				lock (syncRoot)
				{
					graphics.Dispose();
					if (cache != null)
					{
						cacheGraphics.Dispose();
						cache.Dispose();
					}
				}
			}
		}

		/// <summary>
		///		Writes a text on the surface at the supplied coordinates.
		/// </summary>
		public override void Draw(char c, int x, int y, TerminalFont font,
								  FontStyle style, GdiSolidBrush fore, GdiSolidBrush back)
		{
			lock (syncRoot)
			{
				if (disposed)
					return;

				// Drawing goes to the cache when present, then the cell is copied to the screen so
				// both stay identical.
				font.Draw(cacheGraphics ?? graphics, IntPtr.Zero, c, x, y, style, fore, back);
				if (cacheGraphics != null)
				{
					FlushGraphics(cacheGraphics);
					// The copied area is one character cell, font.Width by font.Height.
					Rectangle src = new Rectangle(x, y, font.Width, font.Height);
					graphics.DrawImage(cache, x, y, src, GraphicsUnit.Pixel);
				}
				FlushGraphics(graphics);
			}
		}

		public override void Fill(GdiSolidBrush back, int x, int y, int width, int height)
		{
			lock (syncRoot)
			{
				if (disposed)
					return;
				graphics.FillRectangle(back.Brush, x, y, width, height);
				FlushGraphics(graphics);

				if (cacheGraphics != null)
				{
					cacheGraphics.FillRectangle(back.Brush, x, y, width, height);
					FlushGraphics(cacheGraphics);
				}
			}
		}

		/// <summary>
		///		Moves a region of the cached bitmap and redraws it.
		/// </summary>
		/// <returns>Always an empty array.</returns>
		public override Rectangle[] QueryRegion(
			int x1, int y1, int width, int height, int x2, int y2)
		{
			lock (syncRoot)
			{
				if (disposed || control == null || cacheGraphics == null)
					return new Rectangle[0];

				Rectangle src = new Rectangle(x1, y1, width, height);
				Rectangle dst = new Rectangle(x2, y2, width, height);

				// The cache is scrolled within itself first, then the moved area is copied to the
				// screen, so no rectangles need repainting.
				cacheGraphics.DrawImage(cache, x2, y2, src, GraphicsUnit.Pixel);
				FlushGraphics(cacheGraphics);
				graphics.DrawImage(cache, x2, y2, dst, GraphicsUnit.Pixel);
				FlushGraphics(graphics);
				return new Rectangle[0];
			}
		}

		void FlushGraphics(Graphics g)
		{
			g.Flush();
		}
	}
}
