using System;

namespace Rebex.Helpers {

	/// <summary>
	/// Fixed-size ring of bytes; all reads and writes run under syncRoot. Bytes live from
	/// readPosition for length bytes, wrapping past the end.
	/// </summary>
	internal class CircularBuffer {
		readonly private byte[]   buffer;
		
		private          int      readPosition;
		private          int      length;
		private          object   syncRoot = new object();
		
		public CircularBuffer(int capacity) {
			this.buffer = new byte[capacity];
		}
		
		public int Capacity {
			get {
				return this.buffer.Length;
			}
		}
		
		public int FreeSpace {
			get {
				return (this.buffer.Length - this.length);
			}
		}
		
		public int Length {
			get {
				return this.length;
			}
		}
		
		public void Write(byte[] data, int offset, int count) {
			//
			// check capacity
			//

			lock (this.syncRoot) {
				// Rejects an oversized write whole: nothing is copied and length is unchanged.
				if (count > this.FreeSpace)
					throw new InvalidOperationException("Not enough space in the buffer.");

				// Example: capacity 8, readPosition 6, length 0, count 4. writePosition is 6 and
				// tail is 2, so bytes go to 6..7 and then 0..1.
				int writePosition = (this.readPosition + this.length) % this.buffer.Length;
				this.length += count;

				int tail = this.buffer.Length - writePosition;

				// copy data to end of buffer "tail" bytes

				if (count <= tail) {
					Array.Copy(data, offset, this.buffer, writePosition, count);

					return;
				}

				// copy data up to end of buffer

				Array.Copy(data, offset, this.buffer, writePosition, tail);

				// copy rest of data to the beginning of buffer

				Array.Copy(data, offset + tail, this.buffer, 0, count - tail);
			}
		}

		public int Read(byte[] data, int offset, int count) {
			lock (this.syncRoot) {

				// Returns fewer bytes than asked when less is stored, and 0 when empty.
				count = Math.Min(count, this.length);

				if (count == 0) return 0;

				int tail = this.buffer.Length - this.readPosition;

				// read data up to end of buffer

				if (count <= tail) {
					Array.Copy(this.buffer, this.readPosition, data, offset, count);

					this.readPosition = (this.readPosition + count) % this.buffer.Length;
				}
				else {
					// copy data up to end of buffer

					Array.Copy(this.buffer, this.readPosition, data, offset, tail);

					// copy rest of data from the beginning of buffer

					this.readPosition = count - tail;

					Array.Copy(this.buffer, 0, data, offset + tail, this.readPosition);
				}

				this.length -= count;

				return count;
			}
		}
	}
}
