namespace Rebex.TerminalEmulation
{
	/// <include file='AutoWrapMode.xml' path='docs/member[@name="AutoWrapMode"]/AutoWrapMode/*' />
	public enum AutoWrapMode
	{
		/// <overloads>
		/// <summary>
		/// Off 
		/// </summary>
		/// </overloads>
		/// <include file='AutoWrapMode.xml' path='docs/member[@name="AutoWrapMode.Off"]/*' />
		Off,
		
		/// <overloads>
		/// <summary>
		/// On 
		/// </summary>
		/// </overloads>
		/// <include file='AutoWrapMode.xml' path='docs/member[@name="AutoWrapMode.On"]/*' />
		On,

		/// <overloads>
		/// <summary>
		/// DOS
		/// </summary>
		/// </overloads>
		/// <include file='AutoWrapMode.xml' path='docs/member[@name="AutoWrapMode.Dos"]/*' />
		Dos
	}
}
