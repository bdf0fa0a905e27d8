/*
 * Creates a SocksClient whose base constructor receives true and the given proxy.
 */
namespace Rebex.Net
{
	internal class SocksClientV5 : SocksClient
	{
		public SocksClientV5(Proxy proxy) : base(true, proxy)
		{
		}
	}
}
