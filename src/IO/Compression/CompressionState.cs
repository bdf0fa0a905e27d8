namespace Rebex.IO.Compression
{
	/// <summary>
	/// State of a compressor or decompressor after an output call.
	/// </summary>
	internal enum CompressionState
	{
		/// <summary>All output for the given input has been returned.</summary>
		A,
		/// <summary>More output is waiting: call again with more room.</summary>
		B,
	}
}
