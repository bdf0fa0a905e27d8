/*
 * Parses the server's group-exchange reply by giving the shared Diffie-Hellman reply parser this
 * exchange's expected message type.
 */
namespace Rebex.Net
{
	using System.Text;

	internal class KexDiffieHellmanGroupExchangeReplyMessage
		: KexDiffieHellmanReplyMessage
	{
		public KexDiffieHellmanGroupExchangeReplyMessage(byte[] data, int offset, int length, Encoding encoding)
			: base(data, offset, length, SshMessageType.KexDiffieHellmanGroupExchangeReply, encoding)
		{
		}
	}
}
