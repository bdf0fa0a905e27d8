// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: protocol constants.
namespace SnmpSharpNet
{
    public static class SnmpConstants
    {
        /// <summary>The tag of the endOfMibView exception value.</summary>
        public const byte SMI_ENDOFMIBVIEW = 0x82;
    }
}
