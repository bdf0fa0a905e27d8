namespace Rebex.Net
{
	/// <include file='ProxyType.xml' path='docs/member[@name="ProxyType"]/ProxyType/*' />
	public enum ProxyType
	{
		/// <include file='ProxyType.xml' path='docs/member[@name="ProxyType.None"]/*' />
		None = 0,
		/// <include file='ProxyType.xml' path='docs/member[@name="ProxyType.Socks4"]/*' />
		Socks4 = 1,
		/// <include file='ProxyType.xml' path='docs/member[@name="ProxyType.Socks4a"]/*' />
		Socks4a = 2,
		/// <include file='ProxyType.xml' path='docs/member[@name="ProxyType.Socks5"]/*' />
		Socks5 = 3,
		/// <include file='ProxyType.xml' path='docs/member[@name="ProxyType.HttpConnect"]/*' />
		HttpConnect = 4
	}
}
