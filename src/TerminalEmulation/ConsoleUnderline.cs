using System;

namespace Rebex.TerminalEmulation
{
	/// <include file='ConsoleUnderline.xml' path='docs/member[@name="ConsoleUnderline"]/ConsoleUnderline/*' />
	public enum ConsoleUnderline
	{
		/// <overloads>
		/// <summary>
		/// No underline.
		/// </summary>
		/// </overloads>
		/// <include file='ConsoleUnderline.xml' path='docs/member[@name="ConsoleUnderline.None"]/*' />
		None,

		/// <overloads>
		/// <summary>
		/// Single underline.
		/// </summary>
		/// </overloads>
		/// <include file='ConsoleUnderline.xml' path='docs/member[@name="ConsoleUnderline.Single"]/*' />
		Single,

		/// <overloads>
		/// <summary>
		/// Double underline.
		/// </summary>
		/// </overloads>
		/// <include file='ConsoleUnderline.xml' path='docs/member[@name="ConsoleUnderline.Double"]/*' />
		Double
	}
}
