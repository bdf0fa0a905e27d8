/*
 * A drawing surface that discards all output: Fill and Draw do nothing, and
 * TerminalGraphics.Create() with no argument returns it.
 */
using System.Drawing;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Dummy surface which consumes all drawing tasks.
	/// </summary>
	class DummyGraphics : TerminalGraphics
	{
		public DummyGraphics()
		{
			IsDummy = true;
		}

		public override Rectangle[] QueryRegion(int x1, int y1, int width, int height, int x2, int y2)
		{
			// Returns null rather than an empty array, so callers of QueryRegion must handle null.
			return null;
		}

		public override void Fill(GdiSolidBrush back, int left, int top, int width, int height)
		{ }

		public override void Draw(char c, int left, int top, TerminalFont font, FontStyle style, GdiSolidBrush fore, GdiSolidBrush back)
		{ }
	}
}
