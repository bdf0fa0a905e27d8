using System.Drawing;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Source of the cell size for TerminalFont's metrics.
	/// </summary>
	internal interface OWB
	{
		/// <summary>Cell size in pixels.</summary>
		SizeF A();
	}
}
