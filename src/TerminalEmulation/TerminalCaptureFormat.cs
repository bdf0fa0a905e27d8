namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Format of a saved screen.
	/// </summary>
	public enum TerminalCaptureFormat
	{
		Text,
		Html,
		Ansi,
		Png,
		Jpeg,
		Gif,
		Bmp,
		Tiff
	}
}
