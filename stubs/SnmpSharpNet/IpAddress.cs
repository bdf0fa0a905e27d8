// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: an IpAddress value, shown dotted.
namespace SnmpSharpNet
{
    public class IpAddress : OctetString
    {
        internal IpAddress(byte[] data) : base(0x40, data)
        {
        }

        public override string ToString()
        {
            return string.Join(".", ToArray());
        }
    }
}
