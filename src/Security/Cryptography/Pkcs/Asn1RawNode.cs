/*
 * Captures the raw bytes of an ASN.1 element while it is parsed, and keeps them for output and for
 * ordering. UH opens a fresh buffer, WH appends to it, and XH turns it into m_data. VH hands out a
 * SelfNode, so content bytes from nested elements land in the same buffer. Instances sort by a
 * byte-wise comparison of Value.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    internal class Asn1RawNode : IAsn1RawNode, IAsn1Node, IComparable<Asn1RawNode>
    {
        /// <summary>
        /// m_data holds the finished bytes from the constructor, Clone or XH, while m_buffer is
        /// non-null only between UH and XH.
        /// </summary>
        private byte[] m_data;
        private MemoryStream m_buffer;

        /// <summary>
        /// Cached SelfNode returned by VH; XH clears it.
        /// </summary>
        private IAsn1RawNode m_node;

        public Asn1RawNode(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            m_data = data;
        }

        /// <summary>
        /// Leaves m_data null, so Value returns null until XH runs; Clone uses this.
        /// </summary>
        internal Asn1RawNode()
        {
        }

        public Asn1RawNode Clone()
        {
            Asn1RawNode result = new Asn1RawNode();
            if (m_data != null)
            {
                // The copy gets its own array, so changes to one node's bytes don't reach the
                // other; an open m_buffer is not carried over.
                result.m_data = (byte[])m_data.Clone();
            }

            return result;
        }

        public void UH(Asn1Type type, bool primitive, int length)
        {
            // Each UH call starts a new buffer and drops any bytes collected before.
            m_buffer = new MemoryStream();
        }

        public IAsn1Node VH(Asn1Type type, bool primitive, int length)
        {
            // One SelfNode serves every nested level, since its own VH returns itself.
            if (m_node == null)
            {
                m_node = new SelfNode(this);
            }

            return m_node;
        }

        /// <summary>
        /// UH must have been called first, because m_buffer is null otherwise.
        /// </summary>
        public void WH(byte[] value, int offset, int count)
        {
            m_buffer.Write(value, offset, count);
        }

        public virtual void XH()
        {
            // XH freezes the buffer into m_data. A second XH without a new UH finds m_buffer
            // null.
            m_data = m_buffer.ToArray();
            m_buffer = null;
            m_node = null;
        }

        public byte[] Value
        {
            // While a buffer is open this returns a snapshot of the bytes gathered so far;
            // otherwise it returns m_data.
            get { return m_buffer != null ? m_buffer.ToArray() : m_data; }
        }

        void IAsn1Node.YH(DerWriter bounds)
        {
            // Only m_data is passed, so bytes still in an open buffer are not written.
            bounds.Expain(m_data);
        }

        int IComparable<Asn1RawNode>.CompareTo(Asn1RawNode other)
        {
            byte[] thisValue = this.Value;
            byte[] otherValue = other != null ? other.Value : null;

            // A null Value sorts before any array, and two nulls compare equal.
            if (thisValue == null)
            {
                return otherValue != null ? -1 : 0;
            }

            if (otherValue == null)
            {
                return +1;
            }

            // Bytes compare as unsigned values up to the shorter length; for example {2} against
            // {1,5} returns +1 at index 0.
            int zipLength = System.Math.Min(thisValue.Length, otherValue.Length);
            for (int index = 0; index < zipLength; index++)
            {
                int comparision = thisValue[index].CompareTo(otherValue[index]);
                if (comparision != 0)
                {
                    return comparision;
                }
            }

            // With an equal prefix the shorter array sorts first: {1,2} against {1,2,3} returns
            // -1.
            return thisValue.Length.CompareTo(otherValue.Length);
        }

        /// <summary>
        /// Child view for nested elements that ignores their headers and ends and forwards content
        /// bytes to the outer node's buffer.
        /// </summary>
        private class SelfNode : IAsn1RawNode, IAsn1Node
        {
            private readonly Asn1RawNode m_outer;

            public SelfNode(Asn1RawNode value)
            {
                m_outer = value;
            }

            public void UH(Asn1Type type, bool primitive, int length)
            {
            }

            public IAsn1Node VH(Asn1Type type, bool primitive, int length)
            {
                return this;
            }

            public void WH(byte[] value, int offset, int count)
            {
                m_outer.WH(value, offset, count);
            }

            public void XH()
            {
            }

            void IAsn1Node.YH(DerWriter bounds)
            {
            }
        }
    }
}
