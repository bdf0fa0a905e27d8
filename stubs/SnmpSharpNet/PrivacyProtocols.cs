// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: SNMPv3 USM privacy protocols.
namespace SnmpSharpNet
{
    public enum PrivacyProtocols
    {
        None,
        DES,
        AES128,
        AES192,
        AES256,
        TripleDES
    }
}
