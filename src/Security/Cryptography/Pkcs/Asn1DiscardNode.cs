using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Shared sink that discards everything. VH returns itself, so a whole subtree is skipped.
    /// </summary>
    internal sealed class Asn1DiscardNode : IAsn1Node
    {
        private Asn1DiscardNode()
        {
        }

        public static readonly Asn1DiscardNode Instance = new Asn1DiscardNode();

        public void UH(Asn1Type type, bool primitive, int length)
        {
        }

        public IAsn1Node VH(Asn1Type type, bool primitive, int length)
        {
            return this;
        }

        public void WH(byte[] value, int offset, int count)
        {
        }

        public void XH()
        {
        }

        void IAsn1Node.YH(DerWriter bounds)
        {
        }
    }
}
