using System;
using System.IO;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Abstract base for resolved node stored in AST.
    /// </summary>
    /// <remarks>
    /// Writes all nodes to a sink (instance of <see cref="FC" />) as parameter
    /// to <c>IAsn1Node.YH</c>.
    /// </remarks>
    internal abstract class Asn1PrimitiveNode : IAsn1Node
    {
        /// <summary>
        /// Set by the two-argument constructor or by UH from the parsed tag; YH writes this value
        /// as the tag.
        /// </summary>
        private Asn1Type nodeType;

        /// <summary>
        /// Null until the two-argument constructor or XH sets it; EncodedLength and YH read it
        /// without a null check.
        /// </summary>
        private byte[] contents;

        /// <summary>
        /// Constructor for abstract constructed nodes (Sequences, Sets, etc). Use
        /// 2 parameter constructor for concrete node types.
        /// </summary>
        protected Asn1PrimitiveNode()
        {
        }

        /// <summary>
        /// Constructor for primitive nodes.
        /// </summary>
        /// <param name="type">ASN.1 type.</param>
        /// <param name="data">Node contents.</param>
        protected Asn1PrimitiveNode(Asn1Type type, byte[] data)
        {
            this.nodeType = type;
            this.contents = data;
        }

        /// <summary>
        /// Gets the ASN.1 type.
        /// </summary>
        public Asn1Type NodeType
        {
            get
            {
                return this.nodeType;
            }
        }

        /// <summary>
        /// Gets the node contents.
        /// </summary>
        public byte[] Contents
        {
            get
            {
                return this.contents;
            }
        }

        /// <summary>
        /// Notify begin of node construction.
        /// </summary>
        /// <param name="asn1Type">ASN.1 type.</param>
        /// <param name="isConstructed">True for constructed encoding.</param>
        /// <param name="depth">Depth.</param>
        public virtual void UH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            this.nodeType = asn1Type;
            // Each parse starts a fresh buffer, so bytes from an earlier parse are dropped.
            // Contents keeps its old value until XH.
            this.buffer = new MemoryStream();
            // Only a constructed encoding gets a collector; for a primitive encoding VH returns
            // null.
            if (isConstructed)
            {
                this.collector = new ContentCollector(this);
            }
        }

        /// <summary>
        /// Append child node to constructed node.
        /// </summary>
        /// <param name="asn1Type">Type of the node.</param>
        /// <param name="isConstructed">True for constructed encoding.</param>
        /// <param name="depth">Depth.</param>
        /// <returns>An object representing the node.</returns>
        public virtual IAsn1Node VH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            // Child segments of a constructed string go to the collector, which appends their
            // bytes to this node's buffer.
            return this.collector;
        }

        /// <summary>
        /// Recieve node content.
        /// </summary>
        /// <param name="data">Buffer holding the data.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="count">Number of bytes.</param>
        public virtual void WH(byte[] data, int offset, int count)
        {
            // UH must run first; before it the buffer is null.
            this.buffer.Write(data, offset, count);
        }

        /// <summary>
        /// Notify end of constructed node.
        /// </summary>
        public virtual void XH()
        {
            // Segments from a constructed encoding end up joined in one contents array here.
            // Because the buffer is dropped, a second XH without a new UH throws.
            this.contents = this.buffer.ToArray();
            this.buffer = null;
        }

        private MemoryStream buffer;

        private ContentCollector collector;

        /// <summary>
        /// Gets the TLV length of the node.
        /// </summary>
        /// <remarks>
        /// Assumes this is a primitive node.
        /// </remarks>
        public int EncodedLength
        {
            get
            {
                // The tag is counted as one byte. Example: 200 contents bytes need 0x81 plus one
                // length byte, giving 200 + 3 = 203.
                int length = this.contents.Length;
                if (length < 128)
                {
                    // Short form: one tag byte and one length byte.
                    return length + 2;
                }
                if (length < 256)
                {
                    return length + 3;
                }
                if (length < 65536)
                {
                    return length + 4;
                }
                if (length < 16777216)
                {
                    return length + 5;
                }
                return length + 6;
            }
        }

        /// <summary>
        /// Override this to change the way the node is written.
        /// </summary>
        /// <param name="sink">Destination.</param>
        /// <param name="value">Assigned value.</param>
        protected virtual void WriteNode(DerWriter sink, byte value)
        {
        }

        /// <summary>
        /// Accepts only primitive children and forwards their bytes to the owner, so one level of
        /// segmentation is flattened into plain contents.
        /// </summary>
        private class ContentCollector : IAsn1Node
        {
            private readonly Asn1PrimitiveNode owner;

            public ContentCollector(Asn1PrimitiveNode owner)
            {
                this.owner = owner;
            }

            public void UH(Asn1Type asn1Type, bool isConstructed, int depth)
            {
            }

            public IAsn1Node VH(Asn1Type asn1Type, bool isConstructed, int depth)
            {
                // Nesting deeper than one constructed level is rejected.
                throw new CryptographicException("Constructed node encountered within constructed primitive node.");
            }

            public void WH(byte[] data, int offset, int count)
            {
                this.owner.WH(data, offset, count);
            }

            public void XH()
            {
            }

            void IAsn1Node.YH(DerWriter sink)
            {
            }
        }

        void IAsn1Node.YH(DerWriter sink)
        {
            sink.V(this.nodeType, this.contents);
        }

        /// <summary>
        /// Same as DerEncoding, but returned new array holding the result.
        /// </summary>
        /// <returns>An array.</returns>
        public byte[] GetDerEncoding()
        {
            return DerWriter.W(this);
        }
    }
}
