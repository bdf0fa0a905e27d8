namespace Rebex.Security.Cryptography.Pkcs
{
    internal class RdnSequence : CryptographicCollection, IAsn1Node
    {
        internal RdnSequence() : base(Asn1Type.Sequence) { }

        [System.Runtime.CompilerServices.IndexerName("JK")]
        public new RelativeDistinguishedName this[int A] { get { return (RelativeDistinguishedName)base[A]; } }
        IAsn1Node IAsn1Node.VH(Asn1Type dataType, bool isChoice, int index)
        {
            // Each parsed element becomes a new RelativeDistinguishedName, added through MK before its contents are
            // filled in.
            IAsn1Node x = new RelativeDistinguishedName();
            MK(x);
            return x;
        }
    }
}
