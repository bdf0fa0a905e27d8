/*
 * Internal character cell width, Narrow or Wide; a default value reads Narrow.
 */
namespace Rebex.TerminalEmulation
{
	internal enum CharacterWidth
	{
		Narrow = 0,
		Wide = 1
	}
}
