namespace Rebex.Security.Cryptography.Pkcs
{
    internal class RelativeDistinguishedName : CryptographicCollection, IAsn1Node
    {
        internal RelativeDistinguishedName() : base(Asn1Type.Set) { }

        [System.Runtime.CompilerServices.IndexerName("JK")]
        public new AttributeTypeAndValue this[int A] { get { return (AttributeTypeAndValue)base[A]; } }
        IAsn1Node IAsn1Node.VH(Asn1Type dataType, bool isChoice, int index)
        {
            // Each parsed element becomes a new AttributeTypeAndValue, added through MK before its contents are
            // filled in.
            IAsn1Node x = new AttributeTypeAndValue();
            MK(x);
            return x;
        }
    }
}
