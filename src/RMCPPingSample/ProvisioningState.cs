namespace RMCPPingSample
{
	/// <summary>
	/// Specifies BMC provisioning state.
	/// </summary>
	public enum ProvisioningState
	{
		/// <summary>
		/// BMC hardware provisioning was not detected.
		/// </summary>
		NotConfigured = 0,

		/// <summary>
		/// BMC hardware provisioning is in progress.
		/// </summary>
		SetupInProgress = 1,

		/// <summary>
		/// BMC hardware provisioning is completed.
		/// </summary>
		Configured = 2,

		/// <summary>
		/// BMC hardware reports unknown provisioning state.
		/// </summary>
		Unknown = 3

	}
}
