namespace Rebex.Net
{
	/// <include file='SslMode.xml' path='docs/member[@name="SslMode"]/SslMode/*' />
	public enum SslMode
	{
		/// <overloads>
		/// <summary>
		/// Specifies that secure connection is not used.
		/// </summary>
		/// </overloads>
		/// <include file='SslMode.xml' path='docs/member[@name="SslMode.None"]/*' />
		None = 0,

		/// <overloads>
		/// <summary>
		/// Specifies that secure connection is used from the very beginning of the control connection.
        /// This requires the port to be specified explicitly to prevent using the well-known port for
        /// explicit security (e.g., 990 for implicit security in FTPS = FTP over SSL/TLS),
        /// or using the <see cref="SslMode.Explicit"/> setting instead.
		/// </summary>
		/// </overloads>
		/// <include file='SslMode.xml' path='docs/member[@name="SslMode.Implicit"]/*' />
		Implicit = 1,

		/// <overloads>
		/// <summary>
		/// Specifies that secure connection is optional. Secure connection will be established if possible.
		/// </summary>
		/// </overloads>
		/// <include file='SslMode.xml' path='docs/member[@name="SslMode.Explicit"]/*' />
		Explicit = 2
	}
}
