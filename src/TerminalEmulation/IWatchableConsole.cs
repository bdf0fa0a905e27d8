namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// A console whose content changes can be watched.
	/// </summary>
	internal interface IWatchableConsole
	{
		/// <summary>
		/// True while the console content is being changed.
		/// </summary>
		bool WasContentChanged { get; }
	}
}
