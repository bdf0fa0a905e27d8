namespace Rebex.IO.Compression
{
	/// <summary>
	/// How much of the input a compression step must push out.
	/// </summary>
	internal enum CompressionFlush
	{
		/// <summary>No flush (decompression input).</summary>
		A,
		/// <summary>Sync flush: all input is output, ending on a byte boundary.</summary>
		B,
	}
}
