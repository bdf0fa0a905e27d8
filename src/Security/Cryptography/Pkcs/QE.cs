namespace Rebex.Security.Cryptography.Pkcs
{
    internal class QE : CryptographicCollection, UB
    {
        internal QE() : base(Asn1Type.Sequence) { }

        [System.Runtime.CompilerServices.IndexerName("JK")]
        public new RE this[int A] { get { return (RE)base[A]; } }
        UB UB.VH(Asn1Type dataType, bool isChoice, int index)
        {
            // Each parsed element becomes a new RE, added through MK before its contents are
            // filled in.
            UB x = new RE();
            MK(x);
            return x;
        }
    }
}
