/*
 * Compression methods for TLS; only None, with value 0, is defined.
 */
namespace Rebex.Net
{
	public enum TlsCompressionMethod
	{
		None = 0
	}
}
