/*
 * Wraps an inner node so that an element read under a context tag is parsed as m_boundType. UH
 * passes the incoming header to BerReader.V, then opens the inner node with m_boundType, keeping
 * the original primitive flag and length. VH, WH and XH pass straight through to the inner node,
 * and YH hands the tag number and inner node to bounds.R.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    internal class ImplicitTaggedNode : IAsn1Node
    {
        private IAsn1Node m_node;

        private readonly int m_tagNumber;

        private readonly Asn1Type m_boundType;

        /// <exception cref="T:System.ArgumentNullException"><paramref name="inner" /> is null.</exception>
        public ImplicitTaggedNode(IAsn1Node inner, int tagNumber, Asn1Type boundType)
        {
            if (inner == null)
            {
                throw new ArgumentNullException("inner");
            }

            m_node = inner;
            m_tagNumber = tagNumber;
            m_boundType = boundType;
        }

        internal IAsn1Node Inner
        {
            get { return m_node; }
        }

        public int TagNumber
        {
            get { return m_tagNumber; }
        }

        public void UH(Asn1Type type, bool primitive, int length)
        {
            BerReader.V(Asn1Type.Tagged, type, primitive);

            // The inner node sees m_boundType in place of the tag's own type, so it reads the
            // content as that type.
            m_node.UH(m_boundType, primitive, length);
        }

        public IAsn1Node VH(Asn1Type type, bool primitive, int length)
        {
            return m_node.VH(type, primitive, length);
        }

        public void WH(byte[] value, int offset, int count)
        {
            m_node.WH(value, offset, count);
        }

        public void XH()
        {
            m_node.XH();
        }

        void IAsn1Node.YH(DerWriter bounds)
        {
            bounds.R(m_tagNumber, m_node);
        }
    }
}
