using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Shared sink that discards everything. VH returns itself, so a whole subtree is skipped.
    /// </summary>
    internal sealed class AC : UB
    {
        private AC()
        {
        }

        public static readonly AC Instance = new AC();

        public void UH(Asn1Type type, bool primitive, int length)
        {
        }

        public UB VH(Asn1Type type, bool primitive, int length)
        {
            return this;
        }

        public void WH(byte[] value, int offset, int count)
        {
        }

        public void XH()
        {
        }

        void UB.YH(FC bounds)
        {
        }
    }
}
