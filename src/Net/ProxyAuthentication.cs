namespace Rebex.Net
{
	/// <include file='ProxyAuthentication.xml' path='docs/member[@name="ProxyAuthentication"]/ProxyAuthentication/*' />
	public enum ProxyAuthentication
	{
		/// <include file='ProxyAuthentication.xml' path='docs/member[@name="ProxyAuthentication.Basic"]/*' />
		Basic = 0,
		/// <include file='ProxyAuthentication.xml' path='docs/member[@name="ProxyAuthentication.Ntlm"]/*' />
		Ntlm = 1,
		/// <include file='ProxyAuthentication.xml' path='docs/member[@name="ProxyAuthentication.Digest"]/*' />
		Digest = 2
	}
}
