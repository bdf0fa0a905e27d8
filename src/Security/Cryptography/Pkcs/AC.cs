using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Shared sink that discards everything. Node returns itself, so a whole subtree is skipped.
    /// </summary>
    internal sealed class AC : UB
    {
        private AC()
        {
        }

        public static readonly AC Instance = new AC();

        public void Object(Asn1Type type, bool primitive, int length)
        {
        }

        public UB Node(Asn1Type type, bool primitive, int length)
        {
            return this;
        }

        public void Block(byte[] value, int offset, int count)
        {
        }

        public void End()
        {
        }

        void UB.Save(ASN1ValueBounds bounds)
        {
        }
    }
}
