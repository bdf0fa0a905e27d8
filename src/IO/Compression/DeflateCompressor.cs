namespace Rebex.IO.Compression
{
	using ICSharpCode.SharpZipLib.Zip.Compression;

	/// <summary>
	/// Raw deflate compressor of one SSH packet stream (the zlib header is written by the caller).
	/// </summary>
	internal class DeflateCompressor
	{
		private readonly Deflater deflater = new Deflater(Deflater.DEFAULT_COMPRESSION, true);
		private CompressionState state = CompressionState.A;

		/// <summary>
		/// Hands over input; with CompressionFlush.B the next output calls return all of it.
		/// </summary>
		public void MD(byte[] buffer, int offset, int count, CompressionFlush flush)
		{
			this.deflater.SetInput(buffer, offset, count);
			if (flush == CompressionFlush.B)
				this.deflater.Flush();
		}

		/// <summary>
		/// Writes compressed output; returns the number of bytes written.
		/// </summary>
		public int ND(byte[] buffer, int offset, int count)
		{
			int n = this.deflater.Deflate(buffer, offset, count);
			this.state = n < count && this.deflater.IsNeedingInput ? CompressionState.A : CompressionState.B;
			return n;
		}

		public CompressionState LD
		{
			get { return this.state; }
		}
	}
}
