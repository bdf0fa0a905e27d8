namespace Rebex.TerminalEmulation
{
	/// <include file='BackspaceSequence.xml' path='docs/member[@name="BackspaceSequence"]/BackspaceSequence/*' />
	public enum BackspaceSequence
	{
		/// <overloads>
		/// <summary>
		/// Character 0x08 (backspace).
		/// </summary>
		/// </overloads>
		/// <include file='BackspaceSequence.xml' path='docs/member[@name="BackspaceSequence.Backspace"]/*' />
		Backspace = 0,
		/// <overloads>
		/// <summary>
		/// Character 0x7f (delete).
		/// </summary>
		/// </overloads>
		/// <include file='BackspaceSequence.xml' path='docs/member[@name="BackspaceSequence.Del"]/*' />
		Del = 1
	}
}
