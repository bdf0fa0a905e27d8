namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// How received bytes are decoded: A through a 256-entry table (single-byte encodings), B by
	/// splitting UTF-8 sequences, C with the encoding's stateful decoder.
	/// </summary>
	internal enum DecodingMode
	{
		A,
		B,
		C
	}
}
