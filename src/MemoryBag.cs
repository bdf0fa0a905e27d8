using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Rebex
{
	/// <summary>
	/// Used as a simple storage only. Can be used for interop.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	internal class MemoryBag : IDisposable
	{
		private int _size;
		private IntPtr _pointer;
		private bool _ownsMemory;

		/// <summary>
		/// Initializes a new instance of the MemoryBag class.
		/// </summary>
		public MemoryBag(int size)
		{
			// This constructor takes ownership, so Dispose frees the block.
			this._ownsMemory = true;
			this._size = size;
			// The memory is not zeroed, so callers must write every field they later read.
			// Allocation failure throws OutOfMemoryException.
			this._pointer = Marshal.AllocHGlobal(size);
		}

		/// <summary>
		/// Gets the size of the bag.
		/// </summary>
		public int Size
		{
			get
			{
				return this._size;
			}
		}

		/// <summary>
		/// Gets the bag.
		/// </summary>
		/// <returns>The bag.</returns>
		public IntPtr GetPointer()
		{
			return this._pointer;
		}

		/// <summary>
		/// Establishes the value.
		/// </summary>
		public void WriteByte(int offset, byte value)
		{
			// Offsets are not checked against Size. Callers must keep the offset plus the value
			// width within the block.
			Marshal.WriteByte(this._pointer, offset, value);
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="offset">The position.</param>
		/// <returns>Value.</returns>
		public byte ReadByte(int offset)
		{
			return Marshal.ReadByte(this._pointer, offset);
		}

		/// <summary>
		/// Establishes the value.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		internal static void WriteInt64(IntPtr address, int offset, long value)
		{
			// The static accessors work on any address, not on this bag's memory.
			Marshal.WriteInt64(address, offset, value);
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="address">The address.</param>
		/// <param name="offset">The position.</param>
		/// <returns>Value.</returns>
		[System.Security.SecuritySafeCritical]
		internal static long ReadInt64(IntPtr address, int offset)
		{
			return Marshal.ReadInt64(address, offset);
		}

		/// <summary>
		/// Establishes the value.
		/// </summary>
		public void WriteInt64(int offset, long value)
		{
			Marshal.WriteInt64(this._pointer, offset, value);
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="offset">The position.</param>
		/// <returns>Value.</returns>
		public long ReadInt64(int offset)
		{
			return Marshal.ReadInt64(this._pointer, offset);
		}

		/// <summary>
		/// Establishes the value.
		/// </summary>
		public void WriteInt32(int offset, int value)
		{
			Marshal.WriteInt32(this._pointer, offset, value);
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="offset">The position.</param>
		/// <returns>Value.</returns>
		public int ReadInt32(int offset)
		{
			return Marshal.ReadInt32(this._pointer, offset);
		}

		/// <summary>
		/// Establishes the value.
		/// </summary>
		public void WriteInt16(int offset, short value)
		{
			Marshal.WriteInt16(this._pointer, offset, value);
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="offset">The position.</param>
		/// <returns>Value.</returns>
		public short ReadInt16(int offset)
		{
			return Marshal.ReadInt16(this._pointer, offset);
		}

		/// <summary>
		/// Establishes the value.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		internal static void WriteIntPtr(IntPtr address, int offset, IntPtr value)
		{
			Marshal.WriteIntPtr(address, offset, value);
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="address">The address.</param>
		/// <param name="offset">The position.</param>
		/// <returns>Value.</returns>
		[System.Security.SecuritySafeCritical]
		internal static IntPtr ReadIntPtr(IntPtr address, int offset)
		{
			return Marshal.ReadIntPtr(address, offset);
		}

		/// <summary>
		/// Establishes the value.
		/// </summary>
		public void WriteIntPtr(int offset, IntPtr value)
		{
			Marshal.WriteIntPtr(this._pointer, offset, value);
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="offset">The position.</param>
		/// <returns>Value.</returns>
		public IntPtr ReadIntPtr(int offset)
		{
			return Marshal.ReadIntPtr(this._pointer, offset);
		}

		[System.Security.SecuritySafeCritical]
		internal byte[] ReadByteArray(int offset)
		{
			// Expects a 32-bit length at offset and a pointer at offset + IntPtr.Size. A length of
			// 0 returns an empty array without reading the pointer. A negative length throws
			// OverflowException.
			int size = Marshal.ReadInt32(this._pointer, offset);
			byte[] data = new byte[size];
			if (size > 0)
			{
				IntPtr buffer = this.ReadIntPtr(offset + IntPtr.Size);
				Marshal.Copy(buffer, data, 0, size);
			}
			return data;
		}

		[System.Security.SecuritySafeCritical]
		public static string PtrToStringAnsi(IntPtr address)
		{
			return Marshal.PtrToStringAnsi(address);
		}

		[System.Security.SecuritySafeCritical]
		public static string PtrToStringAnsi(IntPtr address, int length)
		{
			return Marshal.PtrToStringAnsi(address, length);
		}

		[System.Security.SecuritySafeCritical]
		internal void CopyFrom(byte[] source, int sourceOffset, int count, int offset)
		{
			// The address is computed through Int64, so it holds for 32-bit and 64-bit pointers
			// alike. No bounds are checked.
			IntPtr destination = new IntPtr(this._pointer.ToInt64() + offset);
			Marshal.Copy(source, sourceOffset, destination, count);
		}

		[System.Security.SecuritySafeCritical]
		internal void CopyTo(int offset, int count, byte[] destination, int destinationOffset)
		{
			IntPtr source = new IntPtr(this._pointer.ToInt64() + offset);
			Marshal.Copy(source, destination, destinationOffset, count);
		}

		/// <summary>
		/// Creates a bag holding a copy of the given bytes.
		/// </summary>
		/// <param name="data">The bytes to copy.</param>
		/// <returns>The new bag.</returns>
		public static MemoryBag FromBytes(byte[] data)
		{
			MemoryBag buffer = new MemoryBag(data.Length);
			buffer.CopyFrom(data, 0, data.Length, 0);
			return buffer;
		}

		/// <summary>
		/// Creates a bag holding the given text as a null-terminated Unicode string.
		/// </summary>
		/// <param name="text">The text to copy.</param>
		public static MemoryBag FromUnicodeString(string text)
		{
			byte[] data = System.Text.Encoding.Unicode.GetBytes(text);
			// Two extra bytes hold the UTF-16 terminator. For "ab": 4 data bytes plus 2 gives 6,
			// with the terminator written at offset 4.
			MemoryBag buffer = new MemoryBag(data.Length + 2);
			buffer.CopyFrom(data, 0, data.Length, 0);
			buffer.WriteInt16(data.Length, 0);
			return buffer;
		}

		/// <summary>
		/// Copies the whole content of the bag into a new array.
		/// </summary>
		[System.Security.SecuritySafeCritical]
		public byte[] ToArray()
		{
			byte[] data = new byte[this._size];
			// Copies exactly Size bytes, whatever was written.
			Marshal.Copy(this._pointer, data, 0, this._size);
			return data;
		}

		/// <summary>
		/// Releases all resources associated with this object.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			// The memory is already released, so finalization is no longer needed.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		/// <param name="disposing"><b>true</b> to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		[System.Security.SecuritySafeCritical]
		protected virtual void Dispose(bool disposing)
		{
			// release unmanaged resources
			if (this._pointer != IntPtr.Zero)
			{
				// The pointer is zeroed after release, so a second Dispose or the finalizer does
				// nothing. A bag that does not own its memory only forgets the pointer.
				if (this._ownsMemory)
					Marshal.FreeHGlobal(this._pointer);
				this._pointer = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Releases the resources used by the <see cref="MemoryBag"/> object.
		/// </summary>
		~MemoryBag()
		{
			// Frees the memory when Dispose was never called.
			this.Dispose(false);
		}
	}
}
