/*
 * Serializes the client's group-exchange public value: the init message type byte, then the public
 * value held by the base message.
 */
namespace Rebex.Net
{
	internal class KexDiffieHellmanGroupExchangeInitMessage
		: KexDiffieHellmanInitMessage
	{
		public KexDiffieHellmanGroupExchangeInitMessage(byte[] publicValue) : base(publicValue)
		{
		}

		public override void TC(SshMessageBuffer buf)
		{
			TC(buf, (byte)SshMessageType.KexDiffieHellmanGroupExchangeInit);
			byte[] value = base.GetPublicValue();
			TC(buf, value, false);
		}
	}
}
