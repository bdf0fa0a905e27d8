using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Represents Universal OCTET STRING ASN.1 type. Raw octet contents can be read using
    /// <see cref="Asn1PrimitiveNode.Contents" />.
    /// </summary>
    internal partial class Asn1CopiedOctetString : Asn1PrimitiveNode
    {
        /// <summary>
        /// Used for resolving. Contents stay null until a parse ends.
        /// </summary>
        internal Asn1CopiedOctetString()
        {
        }

        /// <summary>
        /// Creates a new instance initializing the <i>contents</i> to point to the whole
        /// source byte array.
        /// </summary>
        /// <param name="contents">An array containing the contents bytes.</param>
        public Asn1CopiedOctetString(byte[] contents)
            : this(contents, true)
        {
        }

        /// <summary>
        /// Creates a new instance holding <i>contents</i>, or a copy of it when <i>copy</i> is
        /// true.
        /// </summary>
        public Asn1CopiedOctetString(byte[] contents, bool copy)
            : base(Asn1Type.OctetString, copy ? Asn1CopiedOctetString.CopyContents(contents) : contents)
        {
        }

        private static byte[] CopyContents(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // Cloned so later changes to the caller's array do not alter the node.
            return (byte[])data.Clone();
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
        public static Asn1CopiedOctetString Read(byte[] der)
        {
            Asn1CopiedOctetString node = new Asn1CopiedOctetString();
            // der must not be null, since its Length is read before parsing. The whole array is
            // passed as the input range.
            BerReader.T(node, der, 0, der.Length);
            return node;
        }
    }
}
