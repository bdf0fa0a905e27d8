// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: PDU types, valued by their BER tags.
namespace SnmpSharpNet
{
    public enum PduType : byte
    {
        Get = 0xA0,
        GetNext = 0xA1,
        Response = 0xA2,
        GetBulk = 0xA5,
        Report = 0xA8
    }
}
