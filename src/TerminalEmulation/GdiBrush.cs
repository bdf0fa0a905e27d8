namespace Rebex.TerminalEmulation
{
	using System;
	using System.Drawing;
	using System.Security;

	/// <summary>
	/// Holds either a native GDI brush handle or a managed Brush, depending on the platform.
	/// </summary>
	internal class GdiBrush : IDisposable
	{
		private IntPtr handle;
		private Brush brush;

		public GdiBrush()
		{
		}

		/// <summary>
		/// Gets the brush handle.
		/// </summary>
		public IntPtr Handle
		{
			get { return handle; }
		}

		/// <summary>
		/// Gets the brush object.
		/// </summary>
		public Brush Brush
		{
			get { return brush; }
		}

		/// <summary>
		/// Sets the brush handle.
		/// </summary>
		protected void SetBrush(IntPtr hBrush)
		{
			handle = hBrush;
		}

		/// <summary>
		/// Sets the brush object.
		/// </summary>
		protected void SetBrush(Brush brush)
		{
			this.brush = brush;
		}

		~GdiBrush()
		{
			Dispose(false);
		}

		/// <summary>
		/// Releases unmanaged resources.
		/// </summary>
		[SecuritySafeCritical]
		protected virtual void Dispose(bool disposing)
		{
			// The native handle is freed even when called from the finalizer, and zeroed so a
			// second call does nothing.
			if (this.handle != IntPtr.Zero)
			{
				int i = NativeMethods.DeleteObject(this.handle);
				this.handle = IntPtr.Zero;
			}

			// The managed brush is touched only on explicit dispose, because in the finalizer it
			// may already be finalized.
			if (disposing && brush != null)
			{
				brush.Dispose();
				brush = null;
			}
		}

		/// <summary>
		/// Releases all resources used by this object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
