/*
 * Builds the group-exchange request message: the constructor stores the three integers, and TC
 * emits the message type byte, then min, nbits and max, each cast to uint.
 */
namespace Rebex.Net
{
	internal class KexDiffieHellmanGroupExchangeRequestMessage
		: SshMessageBase
	{
		public KexDiffieHellmanGroupExchangeRequestMessage(int rng_min, int rng_nbits, int rng_max)
		{
			this.rng_min = rng_min;
			this.rng_nbits = rng_nbits;
			this.rng_max = rng_max;
		}

		public override void TC(SshMessageBuffer buf)
		{
			TC(buf, (byte)SshMessageType.KexDiffieHellmanGroupExchangeRequest);

			TC(buf, (uint)this.rng_min);
			TC(buf, (uint)this.rng_nbits);
			TC(buf, (uint)this.rng_max);
		}

		readonly int rng_min;
		readonly int rng_nbits;
		readonly int rng_max;
	}
}
