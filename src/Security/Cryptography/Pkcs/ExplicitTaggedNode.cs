using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// An ASN.1 node standing as an explicit-encoding container.
    /// </summary>
    internal class ExplicitTaggedNode : IAsn1Node
    {
        private IAsn1Node m_node;

        private readonly int m_tagNumber;

        /// <exception cref="T:System.ArgumentNullException"><paramref name="inner" /> is null.</exception>
        public ExplicitTaggedNode(IAsn1Node inner, int tagNumber)
        {
            if (inner == null)
            {
                throw new ArgumentNullException("inner");
            }

            m_node = inner;
            m_tagNumber = tagNumber;
        }

        /// <exception cref="T:System.Security.Cryptography.CryptographicException"><paramref name="primitive" /> is false</exception>
        public void UH(Asn1Type type, bool primitive, int length)
        {
            if (!primitive)
            {
                throw new CryptographicException("Primitive explicit node encountered.");
            }

            BerReader.V(Asn1Type.Tagged, type, primitive);
        }

        /// <summary>
        /// Returns the inner node exactly once. Any later child throws, so the container holds at
        /// most one element.
        /// </summary>
        public IAsn1Node VH(Asn1Type type, bool primitive, int length)
        {
            if (m_node == null)
            {
                throw new CryptographicException("Explicit node with more than one underlying node encountered.");
            }

            IAsn1Node result = m_node;
            m_node = null;

            return result;
        }

        /// <summary>
        /// Bytes of the container itself are ignored. Content is parsed by the child returned from
        /// VH.
        /// </summary>
        public void WH(byte[] value, int offset, int count)
        {
        }

        public void XH()
        {
        }

        void IAsn1Node.YH(DerWriter bounds)
        {
            bounds.Expain(m_tagNumber, m_node);
        }
    }
}
