namespace Rebex.TerminalEmulation
{
	/// <include file='CursorKeyMode.xml' path='docs/member[@name="CursorKeyMode"]/CursorKeyMode/*' />
	public enum CursorKeyMode
	{
		/// <overloads>
		/// <summary>
		/// Cursor keys in normal mode.
		/// </summary>
		/// </overloads>
		/// <include file='CursorKeyMode.xml' path='docs/member[@name="CursorKeyMode.Normal"]/*' />
		Normal,
		/// <overloads>
		/// <summary>
		/// Cursor keys working in application mode. Useful are html-bases on-line applications,
		/// ie. fully customized web-pages with JavaScript navigation. It enables user to use arrow keys to move inside html as normal, 
		/// JavaScript enabled windows application.<br/>
		/// </summary>
		/// </overloads>
		/// <include file='CursorKeyMode.xml' path='docs/member[@name="CursorKeyMode.Application"]/*' />
		Application
	}
}
