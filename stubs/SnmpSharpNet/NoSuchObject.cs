// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the noSuchObject exception value.
namespace SnmpSharpNet
{
    public class NoSuchObject : Null
    {
        public NoSuchObject() : base(0x80)
        {
        }
    }
}
