/*
 * Builds a SecBufferDesc and its SecBuffer entries in one unmanaged block. The block holds a
 * header (version 0, count, pointer to the entries), followed by the entries. SetBuffer copies
 * caller bytes into separate bags that the entries point to. GetBuffer reads each entry's length
 * and pointer back out of the block.
 */
using System;
using System.Runtime.InteropServices;

namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Represents SecBufferDesc structure.
	/// </summary>
	/// <remarks>
	/// The SecBufferDesc structure describes a scatter-gather list of SecBuffer structures.
	/// </remarks>
	internal class SecBufferDesc
	{
		private readonly MemoryBag _descriptor;
		private readonly MemoryBag[] _buffers;
		private int _bufferSize;

		private SecBufferDesc()
		{
			this._descriptor = null;
			this._buffers = new MemoryBag[0];
		}

		public SecBufferDesc(int count)
		{
			if (count < 1)
				throw new ArgumentOutOfRangeException("count");

			// The header and each entry both take 4 + 4 + IntPtr.Size bytes, so entry i starts at
			// _bufferSize * (i + 1). With 8-byte pointers that is 16 bytes, so count 2 allocates
			// 48 bytes and entry 1 starts at 32.
			this._bufferSize = 4 + 4 + IntPtr.Size;
			this._descriptor = new MemoryBag(this._bufferSize + count * this._bufferSize);

			// plain sspi version
			this._descriptor.WriteInt32(0, 0);
			this._descriptor.WriteInt32(4, count);
			// The header points into its own block, just past the header, so header and entries
			// are allocated and freed as one.
			this._descriptor.WriteIntPtr(8, new IntPtr(this._descriptor.GetPointer().ToInt64() + this._bufferSize));

			this._buffers = new MemoryBag[count];
			for (int i = 0; i < count; i++)
			{
				int bufferstart = this._bufferSize + this._bufferSize * i;

				this._descriptor.WriteInt32(bufferstart, 0);
				this._descriptor.WriteInt32(bufferstart + 4, 0);
				this._descriptor.WriteIntPtr(bufferstart + 8, IntPtr.Zero);
			}
		}

		/// <summary>
		/// Empty has no descriptor: GetPointer returns IntPtr.Zero, and with no entries SetBuffer
		/// and GetBuffer throw for every index.
		/// </summary>
		public static SecBufferDesc Empty
		{
			get
			{
				return new SecBufferDesc();
			}
		}

		public IntPtr GetPointer()
		{
			if (this._descriptor == null)
				return IntPtr.Zero;

			return this._descriptor.GetPointer();
		}

		public void SetBuffer(int index, int type, byte[] data)
		{
			if (index < 0 || index >= this._buffers.Length)
				throw new ArgumentOutOfRangeException("index");

			int length;
			MemoryBag buffer;
			IntPtr ptr;
			if (data != null)
			{
				length = data.Length;

				// alloc and assign new buffers
				buffer = MemoryBag.FromBytes(data);
				// Storing the bag keeps the copied bytes allocated while the entry points at them.
				// Setting the same index again drops the earlier bag.
				this._buffers[index] = buffer;
				ptr = buffer.GetPointer();
			}
			else
			{
				length = 0;
				this._buffers[index] = null;
				ptr = IntPtr.Zero;
			}

			// sizeof( SecBuffer ) == 8 + IntPtr.Size

			int bufferstart = this._bufferSize + this._bufferSize * index;

			this._descriptor.WriteInt32(bufferstart + 0, length);
			this._descriptor.WriteInt32(bufferstart + 4, type);
			this._descriptor.WriteIntPtr(bufferstart + 8, ptr);
		}

		[System.Security.SecuritySafeCritical]
		public byte[] GetBuffer(int index)
		{
			if (index < 0 || index >= this._buffers.Length)
				throw new ArgumentOutOfRangeException("index");

			int bufferstart = this._bufferSize + this._bufferSize * index;
			int length = this._descriptor.ReadInt32(bufferstart + 0);
			IntPtr buffer = this._descriptor.ReadIntPtr(bufferstart + 8);

			// A zero pointer gives null, not an empty array. Otherwise the length and pointer are
			// whatever the entry holds now.
			if (buffer == IntPtr.Zero)
				return null;

			byte[] data = new byte[length];
			Marshal.Copy(buffer, data, 0, length);
			return data;
		}
	}
}
