/*
 * Builds the client's group-exchange request that names only a preferred prime size: the message
 * type byte, then nbits as a uint32.
 */
namespace Rebex.Net
{
	internal class KexDiffieHellmanGroupExchangeRequestOldMessage
		: SshMessageBase
	{
		public KexDiffieHellmanGroupExchangeRequestOldMessage(int nbits)
		{
			this.rng_nbits = nbits;
		}

		public override void TC(SshMessageBuffer buf)
		{
			TC(buf, (byte)SshMessageType.KexDiffieHellmanInit);
			TC(buf, (uint)this.rng_nbits);
		}

		readonly int rng_nbits;
	}
}
