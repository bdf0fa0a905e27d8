/*
 * Internal text intensity: Normal, the zero default, Bold or Faint.
 */
namespace Rebex.TerminalEmulation
{
	internal enum TextIntensity
	{
		Normal = 0,
		Bold = 1,
		Faint = 2
	}
}
