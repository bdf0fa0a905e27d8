namespace Rebex.Net
{
	/// <summary>
	/// Called when the reply to a pending global request arrives.
	/// </summary>
	internal delegate void YFB(SshPendingRequest request);
}
