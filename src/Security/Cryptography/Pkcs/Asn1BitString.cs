using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Represents Universal BIT STRING ASN.1 type. Raw bits contents can be read using
    /// <see cref="Contents"/>.
    /// </summary>
    internal class Asn1BitString : IAsn1Node
    {
        /// <summary>
        /// Holds the bits without the leading unused-bits byte; that count lives in unusedBits.
        /// </summary>
        private byte[] contents;

        private int unusedBits;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Asn1BitString()
        {
        }

        /// <summary>
        /// Create a BIT STRING from byte array.
        /// </summary>
        /// <param name="data">A byte field with bits to encapsulate.</param>
        /// <param name="unusedBits">Number of unused bits in the last byte.</param>
        public Asn1BitString(byte[] data, int unusedBits)
        {
            // Stored as given, not copied, so later changes to data show in the node.
            this.contents = data;
            this.unusedBits = unusedBits;
        }

        public byte[] Contents
        {
            get
            {
                return this.contents;
            }
        }

        public int UnusedBits
        {
            get
            {
                return this.unusedBits;
            }
            // SegmentCollector sets this from each segment's first byte.
            set
            {
                this.unusedBits = value;
            }
        }

        /// <summary>
        /// Resets the node to a state as if new.
        /// </summary>
        /// <param name="asn1Type">ASN.1 type of the notified node.</param>
        /// <param name="isConstructed">Flag indicating whether the node is primitive or
        /// constructed.</param>
        /// <param name="depth">Depth.</param>
        public virtual void UH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            this.buffer = new System.IO.MemoryStream();
            this.unusedBitsRead = false;
            if (isConstructed)
            {
                this.collector = new SegmentCollector(this);
            }
        }

        /// <summary>
        /// Notify about substructure (sequence, set, etc.).
        /// </summary>
        /// <param name="asn1Type">ASN.1 type.</param>
        /// <param name="isConstructed">Flag indicating whether the node is primitive or
        /// constructed.</param>
        /// <param name="depth">Depth.</param>
        /// <returns>Substructure builder.</returns>
        public virtual IAsn1Node VH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            return this.collector;
        }

        /// <summary>
        /// Recieve encoded value of a Bit String.
        /// </summary>
        /// <param name="data">Buffer with data.</param>
        /// <param name="offset">Offset of start.</param>
        /// <param name="count">Number of bytes.</param>
        public virtual void WH(byte[] data, int offset, int count)
        {
            // The first contents byte is the unused-bits count, not data. It is taken only from
            // the first non-empty chunk, even when that chunk holds nothing else.
            if (count > 0 && !this.unusedBitsRead)
            {
                this.unusedBitsRead = true;
                this.unusedBits = data[offset];
                offset++;
                count--;
            }
            this.buffer.Write(data, offset, count);
        }

        /// <summary>
        /// Notify of end of constructed bit string. Used to finish resolving.
        /// </summary>
        public virtual void XH()
        {
            // The stored contents exclude the unused-bits byte.
            this.contents = this.buffer.ToArray();
            this.buffer = null;
        }

        /// <summary>
        /// Gets binary TLV length of the node.
        /// </summary>
        public int EncodedLength
        {
            get
            {
                // One extra byte for the unused-bits count. Example: 127 data bytes make 128
                // contents bytes, which need the long form, giving 128 + 3 = 131.
                int length = this.contents.Length + 1;
                if (length < 128)
                {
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

        private System.IO.MemoryStream buffer;

        private bool unusedBitsRead;

        private SegmentCollector collector;

        /// <summary>
        /// Override this to change the way the node is written.
        /// </summary>
        /// <param name="sink">Destination.</param>
        /// <param name="value">Assigned value.</param>
        protected virtual void WriteNode(DerWriter sink, byte value)
        {
        }

        void IAsn1Node.YH(DerWriter sink)
        {
            // contents must already be set by the constructor or by a finished parse.
            byte[] encoded = new byte[this.contents.Length + 1];
            // The cast keeps only the low 8 bits of unusedBits.
            encoded[0] = (byte)this.unusedBits;
            this.contents.CopyTo(encoded, 1);
            sink.V(Asn1Type.BitString, encoded);
        }

        /// <summary>
        /// Same as DerEncoding, but returned new array holding the result.
        /// </summary>
        /// <returns>An array.</returns>
        public byte[] GetDerEncoding()
        {
            return DerWriter.W(this);
        }

        private class SegmentCollector : IAsn1Node
        {
            private readonly Asn1BitString owner;

            private System.IO.MemoryStream buffer;

            public SegmentCollector(Asn1BitString owner)
            {
                this.owner = owner;
            }

            public void UH(Asn1Type asn1Type, bool isConstructed, int depth)
            {
                // A segment may follow another only if that one had no unused bits, so only the
                // last segment may have them.
                if (this.owner.UnusedBits != 0)
                {
                    throw new CryptographicException("Invalid constructed bit string.");
                }
                // Fresh buffer for each segment.
                this.buffer = new System.IO.MemoryStream();
            }

            public IAsn1Node VH(Asn1Type asn1Type, bool isConstructed, int depth)
            {
                throw new CryptographicException("Constructed node encountered within constructed primitive node.");
            }

            public void WH(byte[] data, int offset, int count)
            {
                this.buffer.Write(data, offset, count);
            }

            public void XH()
            {
                // An empty segment lacks the unused-bits byte.
                if (this.buffer.Length == 0L)
                {
                    throw new CryptographicException("Invalid constructed bit string.");
                }
                // GetBuffer can be longer than the data written, so the length comes from Length.
                byte[] segment = this.buffer.GetBuffer();
                // This segment's count becomes the owner's, and the next segment's UH checks it.
                // Only the bits after it are data.
                this.owner.UnusedBits = segment[0];
                this.owner.buffer.Write(segment, 1, (int)this.buffer.Length - 1);
            }

            void IAsn1Node.YH(DerWriter sink)
            {
            }
        }
    }
}
