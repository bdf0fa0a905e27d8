namespace Rebex.Security.Cryptography.Pkcs
{
    internal class SE : UB
    {
        private readonly ObjectIdentifierAsn1Type attrType;
        private readonly ZB value;

        /// <summary>
        /// The fields are created up front so VH can return them as parse targets.
        /// </summary>
        public SE() { this.attrType = new ObjectIdentifierAsn1Type(); this.value = new ZB(); }
        /// <summary>
        /// The value is stored as its encoding, so L returns the encoded bytes, not the object.
        /// </summary>
        public SE(ObjectIdentifier type, UB value) { this.attrType = new ObjectIdentifierAsn1Type(type); this.value = new ZB(FC.W(value)); }

        public ObjectIdentifier SI { get { return this.attrType.Oid; } }

        public byte[] L { get { return this.value.Value; } }

        void UB.UH(Asn1Type dataType, bool isChoice, int index)
        { EC.V(Asn1Type.Sequence, dataType, isChoice); }
        UB UB.VH(Asn1Type dataType, bool isChoice, int index)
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
        void UB.WH(byte[] A, int B, int C) { }
        void UB.XH() { }
        void UB.YH(FC A) { A.N(new UB[] { this.attrType, this.value }); }
    }
}
