/*
 * Internal socket operation states; None is -1, which keeps it apart from Idle at 0, the value a
 * default-initialized field holds.
 */
namespace Rebex.Net
{
	internal enum SocketOperation
	{
		None = -1,
		Idle = 0,
		Resolving = 1,
		Connecting = 2,
		Negotiating = 3,
		Authenticating = 4,
		Connected = 5,
		Listening = 6,
		Accepting = 7,
		Sending = 8,
		Receiving = 9,
		ShuttingDown = 10,
		Closing = 11,
		Closed = 12,
		Failed = 13,
		TimedOut = 14,
		Aborted = 15
	}
}
