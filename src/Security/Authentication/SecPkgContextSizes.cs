/*
 * Internal struct holding four integer size values, all zero when default-constructed.
 */
namespace Rebex.Security.Authentication
{
	internal struct SecPkgContextSizes
	{
		public int MaxToken;
		public int MaxSignature;
		public int BlockSize;
		public int SecurityTrailer;
	}
}
