namespace Rebex.IO.Compression
{
	using ICSharpCode.SharpZipLib.Zip.Compression;

	/// <summary>
	/// Raw deflate decompressor of one SSH packet stream (the zlib header is skipped by the caller).
	/// </summary>
	internal class DeflateDecompressor
	{
		private readonly Inflater inflater = new Inflater(true);
		private CompressionState state = CompressionState.A;

		public void MD(byte[] buffer, int offset, int count, CompressionFlush flush)
		{
			this.inflater.SetInput(buffer, offset, count);
		}

		/// <summary>
		/// Writes decompressed output; returns the number of bytes written.
		/// </summary>
		public int ND(byte[] buffer, int offset, int count)
		{
			int n = this.inflater.Inflate(buffer, offset, count);
			this.state = n < count ? CompressionState.A : CompressionState.B;
			return n;
		}

		public CompressionState LD
		{
			get { return this.state; }
		}
	}
}
