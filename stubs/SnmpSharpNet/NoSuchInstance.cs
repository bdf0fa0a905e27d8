// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the noSuchInstance exception value.
namespace SnmpSharpNet
{
    public class NoSuchInstance : Null
    {
        public NoSuchInstance() : base(0x81)
        {
        }
    }
}
