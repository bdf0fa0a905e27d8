using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Represents Universal BOOLEAN ASN.1 type.
    /// </summary>
    internal class Asn1Boolean : Asn1PrimitiveNode
    {
        /// <summary>
        /// Default constructor (required for resolving).
        /// </summary>
        public Asn1Boolean()
        {
        }

        /// <summary>
        /// Creates a new Boolean node containing either TRUE or FALSE.
        /// </summary>
        /// <param name="value">The value.</param>
        public Asn1Boolean(bool value)
            : base(Asn1Type.Boolean, Asn1Boolean.Encode(value))
        {
        }

        private static byte[] Encode(bool value)
        {
            byte[] result = new byte[1];
            byte[] target = result;
            int index = 0;
            byte encoded;
            if (!value)
            {
                encoded = 0;
            }
            else
            {
                // DER encodes TRUE as 0xFF and FALSE as 0x00.
                encoded = 255;
            }
            target[index] = encoded;
            return result;
        }

        /// <summary>
        /// Notify start of node.
        /// </summary>
        /// <param name="asn1Type">The type passed from the parser. Should be Universal
        /// BOOLEAN.</param>
        /// <param name="isConstructed">Flag indicating whether the node is primitive or
        /// constructed.</param>
        /// <param name="depth">Depth.</param>
        /// <exception cref="T:System.Security.Cryptography.CryptographicException">The notified
        /// node is not a valid Universal BOOLEAN.</exception>
        public override void UH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            BerReader.V(Asn1Type.Boolean, asn1Type, isConstructed);
            base.UH(asn1Type, isConstructed, depth);
        }

        /// <summary>
        /// Gets the boolean value contained in the node.
        /// </summary>
        /// <returns>The value.</returns>
        public bool GetValue()
        {
            byte[] contents = this.Contents;
            // Contents are null before a parse. Any length other than one reads as false.
            if (contents == null || contents.Length != 1)
            {
                return false;
            }
            // Only 0xFF counts as true, so {0x01} reads as false.
            return contents[0] == 255;
        }

        /// <summary>
        /// Reads the Universal BOOLEAN from buffer rooted in <i>der</i>.
        /// </summary>
        /// <param name="der">The source DER encoded stream.</param>
        /// <returns>Created node.</returns>
        /// <exception cref="T:System.Security.Cryptography.CryptographicException">The data is not a valid DER encoding.
        /// - or - There is extra data after the DER-encoded data.</exception>
        public static Asn1Boolean Read(byte[] der)
        {
            Asn1Boolean node = new Asn1Boolean();
            // der must not be null, since its Length is read before parsing.
            BerReader.T(node, der, 0, der.Length);
            return node;
        }
    }
}
