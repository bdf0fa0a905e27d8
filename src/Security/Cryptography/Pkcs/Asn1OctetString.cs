using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Represents Universal OCTET STRING ASN.1 type. Raw octet contents can be read using
    /// <see cref="Asn1PrimitiveNode.Contents" />.
    /// </summary>
    internal partial class Asn1OctetString : Asn1PrimitiveNode
    {
        /// <summary>
        /// Used for resolving. Contents stay null until a parse ends.
        /// </summary>
        internal Asn1OctetString()
        {
        }

        /// <summary>
        /// Creates a new instance initializing the <i>contents</i> to point to the whole
        /// source byte array.
        /// </summary>
        /// <param name="contents">An array containing the contents bytes.</param>
        public Asn1OctetString(byte[] contents)
            : this(contents, true)
        {
        }

        /// <summary>
        /// Creates a new instance holding <i>contents</i>, or a copy of it when <i>copy</i> is
        /// true.
        /// </summary>
        /// <exception cref="T:System.ArgumentNullException"><i>contents</i> is a null reference
        /// (Nothing in Visual Basic).</exception>
        public Asn1OctetString(byte[] contents, bool copy)
            : base(Asn1Type.OctetString, Asn1OctetString.CopyContents(contents, copy))
        {
        }

        private static byte[] CopyContents(byte[] data, bool copy)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            return copy ? (byte[])data.Clone() : data;
        }

        /// <summary>
        /// Creates a new instance of the node using the specified part of the <i>data</i>
        /// array.
        /// </summary>
        /// <param name="data">An array of bytes to use as contents.</param>
        /// <param name="startIndex">A zero-based index into the <i>data</i> the
        /// contents begin at.</param>
        /// <param name="count">A number of array elements representing the
        /// contents.</param>
        /// <exception cref="T:System.ArgumentException">The index or <i>count</i> are not 
        /// valid for the array.</exception>
        /// <exception cref="T:System.ArgumentNullException"><i>data</i> is a null reference
        /// (Nothing in Visual Basic).</exception>
        public Asn1OctetString(byte[] data, int startIndex, int count)
            : this(Asn1OctetString.CopyRange(data, startIndex, count), true)
        {
        }

        private static byte[] CopyRange(byte[] data, int startIndex, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // A negative count fails here. A range past the end of data makes Array.Copy throw
            // ArgumentException.
            byte[] result = new byte[count];
            // Copying means later changes to data do not reach the node.
            Array.Copy(data, startIndex, result, 0, count);
            return result;
        }

        /// <summary>
        /// Notify start of node.
        /// </summary>
        /// <param name="asn1Type">The type passed from the parser. Should be Universal
        /// OCTET STRING.</param>
        /// <param name="isConstructed">Flag indicating whether the node is primitive or
        /// constructed.</param>
        /// <param name="depth">Depth.</param>
        /// <exception cref="T:System.Security.Cryptography.CryptographicException">The notified
        /// node is not a valid Universal OCTET STRING.</exception>
        public override void UH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            BerReader.V(Asn1Type.OctetString, asn1Type, isConstructed);
            base.UH(asn1Type, isConstructed, depth);
        }

        /// <summary>
        /// Reads the Universal OCTET STRING from buffer rooted in <i>der</i>.
        /// </summary>
        /// <param name="der">The source DER encoded stream.</param>
        /// <returns>Created node.</returns>
        /// <exception cref="T:System.Security.Cryptography.CryptographicException">The data is not a valid DER encoding.
        /// - or - There is extra data after the DER-encoded data.</exception>
        public static Asn1OctetString Read(byte[] der)
        {
            Asn1OctetString node = new Asn1OctetString();
            // der must not be null, since its Length is read before parsing. The whole array is
            // passed as the input range.
            BerReader.T(node, der, 0, der.Length);
            return node;
        }
    }
}
