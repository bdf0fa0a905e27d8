namespace Rebex.Net
{
	/// <summary>
	/// Group-exchange init: same public value as the parent, under the group-exchange message type.
	/// </summary>
	internal class KFB
		: IFB
	{
		public KFB(byte[] publicValue) : base(publicValue)
		{
		}

		public override void TC(MDB buf)
		{
			TC(buf, (byte)AFB.KexDiffieHellmanGroupExchangeInit);
			byte[] value = base.GetPublicValue();
			TC(buf, value, false);
		}
	}
}
