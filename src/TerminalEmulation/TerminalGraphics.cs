using System;
using System.Drawing;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Represents the surface upon which a terminal is drawn.
	/// </summary>
	abstract class TerminalGraphics : IDisposable
	{
		/// <summary>
		/// Set by subclasses; DummyGraphics sets true and the real surfaces set false.
		/// </summary>
		bool isDummy;

		/// <summary>
		/// Determines whether the graphics object is dummy.
		/// </summary>
		internal bool IsDummy
		{
			get { return isDummy; }
			set { isDummy = value; }
		}

		/// <summary>
		/// Writes text on a surface at supplied coordinates.
		/// </summary>
		/// <param name="c">Character to write.</param>
		/// <param name="left">Absolute X coordinate.</param>
		/// <param name="top">Absolute Y coordinate.</param>
		/// <param name="font">Font to write a text with.</param>
		/// <param name="style">Character style.</param>
		/// <param name="fore">Foreground color.</param>
		/// <param name="back">Background color.</param>
		public abstract void Draw(char c, int left, int top, TerminalFont font, FontStyle style, GdiSolidBrush fore, GdiSolidBrush back);

		/// <summary>
		/// Fills surface's rectangular area with a designed back color.
		/// </summary>
		/// <param name="back">Fill color.</param>
		/// <param name="left">Absolute left position.</param>
		/// <param name="top">Absolute top position.</param>
		/// <param name="width">Rectangle width.</param>
		/// <param name="height">Rectangle height.</param>
		public abstract void Fill(GdiSolidBrush back, int left, int top, int width, int height);

		/// <summary>
		/// Moves a rectangular region of the surface and returns
		/// rectangles which have to be repainted.
		/// </summary>
		/// <param name="x1">Source region left.</param>
		/// <param name="y1">Source region top.</param>
		/// <param name="width">Region width.</param>
		/// <param name="height">Region height.</param>
		/// <param name="x2">Target region left.</param>
		/// <param name="y2">Target region top.</param>
		/// <returns>Array of rectangles.</returns>
		public abstract Rectangle[] QueryRegion(
			int x1, int y1, int width, int height, int x2, int y2);

		/// <summary>
		/// Resizes the surface.
		/// </summary>
		/// <param name="width">New width.</param>
		/// <param name="height">New height.</param>
		public virtual void Resize(int width, int height)
		{ }

		/// <summary>
		/// Ensures that contents of the surface is current.
		/// </summary>
		public virtual void FlushCache()
		{ }

		public virtual void Flush()
		{ }

		public virtual void Finish()
		{ }

		/// <summary>
		/// Creates new dummy graphics object.
		/// </summary>
		public static TerminalGraphics Create()
		{
			return new DummyGraphics();
		}

		/// <summary>
		/// Creates new graphics object for the supplied control.
		/// </summary>
		public static TerminalGraphics Create(Control control)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			// NativeMethods.IsWindowsNT selects the native device-context surface; otherwise drawing goes through
			// GDI+ on bitmaps.
			if (NativeMethods.IsWindowsNT)
				return new WindowGraphics(control);
			else
				return new BitmapGraphics(control);
		}

		/// <summary>
		/// Creates new graphics object for the supplied bitmap.
		/// </summary>
		public static TerminalGraphics Create(Bitmap bitmap)
		{
			if (bitmap == null)
				throw new ArgumentNullException("bitmap");

			if (NativeMethods.IsWindowsNT)
				return new WindowGraphics(bitmap);
			else
				return new BitmapGraphics(bitmap);
		}

		/// <summary>
		/// Creates new graphics object for the supplied Graphics object.
		/// </summary>
		internal static TerminalGraphics Create(Graphics graphics, bool disposeOwner)
		{
			if (graphics == null)
				throw new ArgumentNullException("graphics");

			if (NativeMethods.IsWindowsNT)
				return new WindowGraphics(graphics, disposeOwner);
			else
				return new BitmapGraphics(graphics, disposeOwner);
		}

		/// <summary>
		/// Implements the IDisposable pattern.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Destructor.
		/// </summary>
		~TerminalGraphics() { Dispose(false); }

		/// <summary>
		/// Implements the IDisposable pattern.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{ }
	}
}
