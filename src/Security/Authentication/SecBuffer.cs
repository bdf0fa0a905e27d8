using System;

namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Represents SecBuffer structure.
	/// </summary>
	/// <remarks>
	/// This structure is referenced multiple times throughout the Secure Channels and Credentials SSP by the <see cref="SecBufferDesc"/> structure.
	/// </remarks>
	internal struct SecBuffer
	{
		private int _size;
		private int _type;
		private IntPtr _buffer;

		/// <summary>
		/// Creates a new instance of SecBuffer.
		/// </summary>
		public SecBuffer(IntPtr buffer, int type)
		{
			// The size starts at 0 whatever the buffer holds. Field order is size, type, pointer.
			this._size = 0;
			this._type = type;
			this._buffer = buffer;
		}
	}
}
