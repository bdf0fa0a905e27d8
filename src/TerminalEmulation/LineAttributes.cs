/*
 * Internal line attributes as single-bit values; none of them is 0, so a default value has no
 * name.
 */
namespace Rebex.TerminalEmulation
{
	internal enum LineAttributes
	{
		Normal = 1,
		DoubleWidth = 2,
		DoubleHeightTop = 4,
		DoubleHeightBottom = 8
	}
}
