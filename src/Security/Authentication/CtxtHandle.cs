using System;

namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Represents SecHandle SSPI structure.
	/// </summary>
	internal class CtxtHandle : SecHandle
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CtxtHandle"/> class.
		/// </summary>
		public CtxtHandle()
		{
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		/// <param name="disposing"><b>true</b> to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		[System.Security.SecuritySafeCritical]
		protected override void Dispose(bool disposing)
		{
			// seal to a clean state
			if (!(this.GetPointer() == IntPtr.Zero || this.IsEmpty))
			{
				// Only a filled handle is passed to IB. It is cleared afterwards, so a second
				// Dispose or the finalizer skips the release. This runs before base.Dispose frees
				// the memory that holds the handle.
				SspiAuthentication.IB(this.GetPointer());
				this.Clear();
			}

			// free the memory as last
			base.Dispose(disposing);
		}
	}
}
