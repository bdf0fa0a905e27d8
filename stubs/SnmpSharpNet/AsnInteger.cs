// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the integer values
// (Integer32, Counter32, Gauge32, TimeTicks, Counter64, UInteger32), shown in decimal.
namespace SnmpSharpNet
{
    public class AsnInteger : AsnType
    {
        private readonly byte[] content;

        internal AsnInteger(byte type, byte[] content) : base(type)
        {
            this.content = content;
        }

        internal override byte[] Content()
        {
            return content;
        }

        public override string ToString()
        {
            return Type == 0x02 ? Ber.ToLong(content).ToString() : Ber.ToULong(content).ToString();
        }
    }
}
