// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the base of all SNMP values.
namespace SnmpSharpNet
{
    public abstract class AsnType
    {
        protected AsnType(byte type)
        {
            Type = type;
        }

        /// <summary>The BER tag of the value.</summary>
        public byte Type { get; }

        /// <summary>The BER content octets of the value.</summary>
        internal abstract byte[] Content();

        internal byte[] Encode()
        {
            return Ber.Tlv(Type, Content());
        }

        internal static AsnType Decode(byte tag, byte[] content)
        {
            switch (tag)
            {
                case 0x02: // Integer32
                case 0x41: // Counter32
                case 0x42: // Gauge32
                case 0x43: // TimeTicks
                case 0x46: // Counter64
                case 0x47: // UInteger32
                    return new AsnInteger(tag, content);
                case 0x06:
                    return new Oid(content);
                case 0x40:
                    return new IpAddress(content);
                case 0x05:
                case SnmpConstants.SMI_ENDOFMIBVIEW:
                    return new Null(tag);
                case 0x80:
                    return new NoSuchObject();
                case 0x81:
                    return new NoSuchInstance();
                default: // octet string, opaque and anything else: raw bytes
                    return new OctetString(tag, content);
            }
        }
    }
}
