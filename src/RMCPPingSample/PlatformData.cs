namespace RMCPPingSample
{
	/// <summary>
	/// What a Presence Pong tells of the platform's management engine.
	/// </summary>
	public class PlatformData
	{
		public int MajorVersion { get; set; }

		public int MinorVersion { get; set; }

		public ProvisioningState ProvisioningState { get; set; }
	}
}
