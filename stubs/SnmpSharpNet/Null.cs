// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the Null value, also used for
// the endOfMibView exception; all null-like values show as "Null".
namespace SnmpSharpNet
{
    public class Null : AsnType
    {
        public Null() : this(0x05)
        {
        }

        internal Null(byte type) : base(type)
        {
        }

        internal override byte[] Content()
        {
            return new byte[0];
        }

        public override string ToString()
        {
            return "Null";
        }
    }
}
