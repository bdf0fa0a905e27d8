namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Turns received characters into screen operations.
	/// </summary>
	internal interface ITerminalParser
	{
		/// <summary>
		/// True while a control sequence is only partly received.
		/// </summary>
		bool IE { get; }

		/// <summary>
		/// Header written first to a newly attached log.
		/// </summary>
		string JE { get; }

		/// <summary>
		/// Options the parser reads and updates (cursor key and wrap modes).
		/// </summary>
		TerminalOptions HE { set; }

		/// <summary>
		/// Processes one received character.
		/// </summary>
		void KE(char ch);
	}
}
