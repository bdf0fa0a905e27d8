namespace Rebex.Security.Cryptography.Pkcs
{
    internal class RE : CryptographicCollection, UB
    {
        internal RE() : base(Asn1Type.Set) { }

        [System.Runtime.CompilerServices.IndexerName("JK")]
        public new SE this[int A] { get { return (SE)base[A]; } }
        UB UB.VH(Asn1Type dataType, bool isChoice, int index)
        {
            // Each parsed element becomes a new SE, added through MK before its contents are
            // filled in.
            UB x = new SE();
            MK(x);
            return x;
        }
    }
}
