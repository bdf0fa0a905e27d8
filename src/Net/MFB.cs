namespace Rebex.Net
{
	internal class MFB
		: NDB
	{
		/// <summary>
		/// Sends just one bit count under the plain Diffie-Hellman init type.
		/// </summary>
		public MFB(int nbits)
		{
			this.rng_nbits = nbits;
		}

		public override void TC(MDB buf)
		{
			TC(buf, (byte)AFB.KexDiffieHellmanInit);
			TC(buf, (uint)this.rng_nbits);
		}

		readonly int rng_nbits;
	}
}
