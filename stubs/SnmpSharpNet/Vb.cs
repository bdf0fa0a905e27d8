// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: a variable binding (OID and value).
namespace SnmpSharpNet
{
    public class Vb
    {
        public Vb(Oid oid) : this(oid, new Null())
        {
        }

        public Vb(Oid oid, AsnType value)
        {
            Oid = oid;
            Value = value;
        }

        public Oid Oid { get; set; }

        public AsnType Value { get; set; }

        internal byte[] Encode()
        {
            return Ber.Tlv(0x30, Oid.Encode(), Value.Encode());
        }
    }
}
