namespace Rebex.TerminalEmulation
{
	/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode"]/FunctionKeysMode/*' />
	public enum FunctionKeysMode
	{
		/// <overloads>
		/// <summary>
		/// Common (xterm) mode with vt220-type (F1 = ESC OP) sequences for F1-F4, and shifted keys supported.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.CommonExtended"]/*' />
		CommonExtended,

		/// <overloads>
		/// <summary>
		/// Common mode with vt220-type (F1 = ESC OP) sequences for F1-F4.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.Common"]/*' />
		Common,

		/// <overloads>
		/// <summary>
		/// Linux-type mode.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.Linux"]/*' />
		Linux,

		/// <overloads>
		/// <summary>
		/// XtermR6-type mode.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.XtermR6"]/*' />
		XtermR6,

		/// <overloads>
		/// <summary>
		/// VT400-type mode.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.VT400"]/*' />
		VT400,

		/// <overloads>
		/// <summary>
		/// VT100+ mode (80-column).
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.VT100Plus"]/*' />
		VT100Plus,

		/// <overloads>
		/// <summary>
		/// Sco-type mode.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.Sco"]/*' />
		Sco,

		/// <overloads>
		/// <summary>
		/// Common mode with DEC sequences for F1-F4.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.CommonAlternative"]/*' />
		CommonAlternative,
		
		/// <overloads>
		/// <summary>
		/// VT52 mode.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.VT52"]/*' />
		VT52,

		/// <overloads>
		/// <summary>
		/// Linux-type mode with DEC sequences for F1-F4.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.LinuxAlternative"]/*' />
		LinuxAlternative,
		
		/// <overloads>
		/// <summary>
		/// SCO-type mode with DEC sequences for F1-F4.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.ScoAlternative"]/*' />
		ScoAlternative,
		
		/// <overloads>
		/// <summary>
		/// Wyse60-type mode.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.Wyse60"]/*' />
		Wyse60,
		
		/// <overloads>
		/// <summary>
		/// HP-UX-type mode.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.HpUx"]/*' />
		HpUx,

		/// <overloads>
		/// <summary>
		/// Pick-type mode.
		/// </summary>
		/// </overloads>
		/// <include file='FunctionKeysMode.xml' path='docs/member[@name="FunctionKeysMode.Pick"]/*' />
		Pick,
	}
}
