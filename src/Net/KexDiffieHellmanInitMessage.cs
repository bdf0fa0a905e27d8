/*
 * Holds a Diffie-Hellman public value; TC emits the init type byte followed by that byte array,
 * and GetPublicValue lets subclasses read it back.
 */
namespace Rebex.Net
{
	internal class KexDiffieHellmanInitMessage
	: SshMessageBase
	{
		public KexDiffieHellmanInitMessage(byte[] publicValue)
		{
			this.publicValue = publicValue;
		}

		public override void TC(SshMessageBuffer buf)
		{
			TC(buf, (byte)SshMessageType.KexDiffieHellmanInit);
			TC(buf, this.publicValue, false);
		}

		protected byte[] GetPublicValue()
		{
			return this.publicValue;
		}

		byte[] publicValue;
	}
}
