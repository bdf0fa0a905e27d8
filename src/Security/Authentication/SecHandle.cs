/*
 * Reserves two pointer-sized slots of unmanaged memory and zeroes them on construction. IsEmpty is
 * true only while both slots are zero, and Clear zeroes both again.
 */
using System;

namespace Rebex.Security.Authentication

{
	/// <summary>
	/// Represents SecHandle SSPI structure.
	/// </summary>
	internal abstract class SecHandle : MemoryBag
	{
		public SecHandle() : base(IntPtr.Size * 2)
		{
			this.Clear();
		}

		public bool IsEmpty
		{
			get
			{
				return (this.ReadIntPtr(0 * IntPtr.Size) == IntPtr.Zero && this.ReadIntPtr(1 * IntPtr.Size) == IntPtr.Zero);
			}
		}

		public void Clear()
		{
			this.WriteIntPtr(0 * IntPtr.Size, IntPtr.Zero);
			this.WriteIntPtr(1 * IntPtr.Size, IntPtr.Zero);
		}
	}
}
