namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Callbacks from the screen model to its host.
	/// </summary>
	internal interface IScreenOwner
	{
		/// <summary>Display activity.</summary>
		void AH();

		/// <summary>History or view offset changed.</summary>
		void BH();

		/// <summary>Action requested by the remote application.</summary>
		void CH(ActionRequestEventArgs args);

		/// <summary>Mouse tracking mode changed.</summary>
		void DH();

		/// <summary>Lets the host choose the colours of the cursor cell.</summary>
		void EH(ref int foreColor, ref int backColor);
	}
}
