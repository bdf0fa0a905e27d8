// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: protocol versions, valued as on the wire.
namespace SnmpSharpNet
{
    public enum SnmpVersion
    {
        Ver1 = 0,
        Ver2 = 1,
        Ver3 = 3
    }
}
