/*
 * TLS debug verbosity; the values step by 2, so None, Important and Detailed compare in ascending
 * order.
 */
namespace Rebex.Net
{
	public enum TlsDebugLevel
	{
		None = 0,
		Important = 2,
		Detailed = 4
	}
}
