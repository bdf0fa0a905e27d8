using System.Drawing;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Point arithmetic for selections.
	/// </summary>
	internal static class PointTools
	{
		/// <summary>
		/// The point offset by size: the inclusive end of a selection area whose size is end minus
		/// start.
		/// </summary>
		internal static Point A(Point location, Size size)
		{
			return new Point(location.X + size.Width, location.Y + size.Height);
		}
	}
}
