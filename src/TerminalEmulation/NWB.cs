namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Target of TerminalFont.GetCharacterMap: an image whose rectangles are filled with colours.
	/// </summary>
	internal interface NWB
	{
		/// <summary>Fills a rectangle with an ARGB colour.</summary>
		void A(int x, int y, int width, int height, int argb);
	}
}
