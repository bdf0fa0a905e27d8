// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: SNMPv3 USM authentication protocols.
namespace SnmpSharpNet
{
    public enum AuthenticationDigests
    {
        None,
        MD5,
        SHA1
    }
}
