/*
 * Data processing mode, Automatic or None; zero is None.
 */
namespace Rebex.TerminalEmulation
{
	public enum DataProcessingMode
	{
		None = 0,
		Automatic = 1
	}
}
