namespace Rebex.TerminalEmulation
{
	/// <include file='ColorScheme.xml' path='docs/member[@name="ColorScheme"]/ColorScheme/*' />
	public enum ColorScheme
	{
		/// <overloads>
		/// <summary>
		/// Legacy (16 color) DOS-like console palette.
		/// </summary>
		/// </overloads>
		/// <include file='ColorScheme.xml' path='docs/member[@name="ColorScheme.Default"]/*' />
		Color = 0,

		/// <overloads>
		/// <summary>
		/// Monochrome color scheme. Colors are limited to black and gray.
        /// </summary>
        /// </overloads>
        /// <include file='ColorScheme.xml' path='docs/member[@name="ColorScheme.Monochrome"]/*' />
        Monochrome = 1,        
        
        /// <overloads>
        /// <summary>
        /// Define color palette in <see cref='ConsoleSettings.CustomColors'/> property.
        /// </summary>
        /// </overloads>
        /// <include file='ColorScheme.xml' path='docs/member[@name="ColorScheme.Custom"]/*' />
		Custom = 2
	}
}
