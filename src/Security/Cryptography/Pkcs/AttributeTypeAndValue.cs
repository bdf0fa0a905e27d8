/*
 * Holds one ASN.1 SEQUENCE of an object identifier and a value, keeping the value as its raw
 * encoding. Parsing fills the two child nodes built in the constructors, chosen by index, and YH
 * writes them back in the same order.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
    internal class AttributeTypeAndValue : IAsn1Node
    {
        private readonly ObjectIdentifierAsn1Type attrType;
        private readonly Asn1RawNode value;

        public AttributeTypeAndValue() { this.attrType = new ObjectIdentifierAsn1Type(); this.value = new Asn1RawNode(); }
        /// <summary>
        /// The value is DER-encoded at once, so later changes to the passed node do not reach this
        /// attribute.
        /// </summary>
        public AttributeTypeAndValue(ObjectIdentifier type, IAsn1Node value) { this.attrType = new ObjectIdentifierAsn1Type(type); this.value = new Asn1RawNode(DerWriter.W(value)); }

        public ObjectIdentifier SI { get { return this.attrType.Oid; } }

        public byte[] L { get { return this.value.Value; } }

        void IAsn1Node.UH(Asn1Type dataType, bool isChoice, int index)
        { BerReader.V(Asn1Type.Sequence, dataType, isChoice); }
        /// <summary>
        /// Elements past index 1 get null, so the reader skips them.
        /// </summary>
        IAsn1Node IAsn1Node.VH(Asn1Type dataType, bool isChoice, int index)
        {
            switch (index)
            {
                case 0:
                    return this.attrType;
                case 1:
                    return this.value;
                default:
                    return null;
            }
        }
        void IAsn1Node.WH(byte[] A, int B, int C) { }
        void IAsn1Node.XH() { }
        void IAsn1Node.YH(DerWriter A) { A.N(new IAsn1Node[] { this.attrType, this.value }); }
    }
}
