namespace Rebex.TerminalEmulation
{ 
	/// <include file='HomeEndKeysMode.xml' path='docs/member[@name="HomeEndKeysMode"]/HomeEndKeysMode/*' />
	public enum HomeEndKeysMode
	{
        /// <overloads>
        /// <summary>
        /// Standard XTerm home/end key mode.
        /// </summary>
        /// </overloads>
        /// <include file='HomeEndKeysMode.xml' path='docs/member[@name="HomeEndKeysMode.Standard"]/*' />
        Standard,
        
        /// <overloads>
        /// <summary>
        /// Non-standard, Rxvt Mode.
        /// </summary>
        /// </overloads>
        /// <include file='HomeEndKeysMode.xml' path='docs/member[@name="HomeEndKeysMode.Rxvt"]/*' />
        Rxvt
	}
}
