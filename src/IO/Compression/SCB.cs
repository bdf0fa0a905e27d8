namespace Rebex.IO.Compression
{
	using ICSharpCode.SharpZipLib.Zip.Compression;

	/// <summary>
	/// Raw deflate compressor of one SSH packet stream (the zlib header is written by the caller).
	/// </summary>
	internal class SCB
	{
		private readonly Deflater deflater = new Deflater(Deflater.DEFAULT_COMPRESSION, true);
		private XCB state = XCB.A;

		/// <summary>
		/// Hands over input; with WCB.B the next output calls return all of it.
		/// </summary>
		public void MD(byte[] buffer, int offset, int count, WCB flush)
		{
			this.deflater.SetInput(buffer, offset, count);
			if (flush == WCB.B)
				this.deflater.Flush();
		}

		/// <summary>
		/// Writes compressed output; returns the number of bytes written.
		/// </summary>
		public int ND(byte[] buffer, int offset, int count)
		{
			int n = this.deflater.Deflate(buffer, offset, count);
			this.state = n < count && this.deflater.IsNeedingInput ? XCB.A : XCB.B;
			return n;
		}

		public XCB LD
		{
			get { return this.state; }
		}
	}
}
