namespace Rebex.TerminalEmulation
{
	/// <include file='BreakSequence.xml' path='docs/member[@name="BreakSequence"]/BreakSequence/*' />
	public enum BreakSequence
	{
		/// <overloads>
		/// <summary>
		/// Default is best guess performed automatically: In Telnet, TelnetBreakCode is used for simple TelnetProtocol, and TelnetBreakCommand for TelnetProtocol with NEW_ENVIRON.
		/// </summary>
		/// </overloads>
		/// <include file='BreakSequence.xml' path='docs/member[@name="BreakSequence.Default"]/*' />
		Default,

		/// <overloads>
		/// <summary>
		/// Telnet BREAK command.
		/// </summary>
		/// </overloads>
		/// <include file='BreakSequence.xml' path='docs/member[@name="BreakSequence.TelnetBreakCommand"]/*' />
		TelnetBreakCommand,

		/// <overloads>
		/// <summary>
		/// Telnet BRK code (BerReader).
		/// </summary>
		/// </overloads>
		/// <include file='BreakSequence.xml' path='docs/member[@name="BreakSequence.TelnetBreakCode"]/*' />
		TelnetBreakCode,
		
		/// <overloads>
		/// <summary>
		/// SSH break command.
		/// </summary>
		/// </overloads>
		/// <include file='BreakSequence.xml' path='docs/member[@name="BreakSequence.SshBreakCommand"]/*' />
		SshBreakCommand,
		
		/// <overloads>
		/// <summary>
		/// Character 0x03 (Abort).
		/// </summary>
		/// </overloads>
		/// <include file='BreakSequence.xml' path='docs/member[@name="BreakSequence.ControlC"]/*' />
		ControlC,

		/// <overloads>
		/// <summary>
		/// Character 0x18 (Cancel).
		/// </summary>
		/// </overloads>
		/// <include file='BreakSequence.xml' path='docs/member[@name="BreakSequence.ControlX"]/*' />
		ControlX,

		/// <overloads>
		/// <summary>
		/// Character 0x1A (Suspend).
		/// </summary>
		/// </overloads>
		/// <include file='BreakSequence.xml' path='docs/member[@name="BreakSequence.ControlZ"]/*' />
		ControlZ
	}
}
