/*
 * Internal session states; value 3 is skipped, so Ready is 4 and casting 3 gives no named member.
 */
namespace Rebex.Net
{
	internal enum SessionState
	{
		None = 0,
		Connecting = 1,
		Negotiating = 2,
		Ready = 4,
		Closing = 5,
		Closed = 6
	}
}
