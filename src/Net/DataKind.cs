/*
 * Internal data kind, Text or Binary, with None as the zero default.
 */
namespace Rebex.Net
{
	internal enum DataKind
	{
		None = 0,
		Text = 1,
		Binary = 2
	}
}
