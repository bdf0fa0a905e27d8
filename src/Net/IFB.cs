namespace Rebex.Net
{
	/// <summary>
	/// Diffie-Hellman init message carrying the client's public value.
	/// </summary>
	internal class IFB
	: NDB
	{
		public IFB(byte[] publicValue)
		{
			this.publicValue = publicValue;
		}

		public override void TC(MDB buf)
		{
			TC(buf, (byte)AFB.KexDiffieHellmanInit);
			TC(buf, this.publicValue, false);
		}

		protected byte[] GetPublicValue()
		{
			return this.publicValue;
		}

		byte[] publicValue;
	}
}
