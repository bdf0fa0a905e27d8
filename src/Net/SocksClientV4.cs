/*
 * Creates a SocksClient whose base constructor receives false and the given proxy.
 */
namespace Rebex.Net
{
	internal class SocksClientV4 : SocksClient
	{
		public SocksClientV4(Proxy proxy) : base(false, proxy)
		{
		}
	}
}
