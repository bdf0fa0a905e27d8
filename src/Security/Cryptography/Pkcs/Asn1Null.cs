using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Represents NULL ASN.1 type.
    /// </summary>
    internal class Asn1Null : Asn1PrimitiveNode
    {
        /// <summary>
        /// Default constructor (required for resolving).
        /// </summary>
        public Asn1Null()
            : base(Asn1Type.Null, new byte[0])
        {
        }

        /// <summary>
        /// Checks if the node is propery constructed.
        /// </summary>
        /// <param name="asn1Type">The type of the node.</param>
        /// <param name="isConstructed">Flag indicating whether the node is primitive or constructed.</param>
        /// <param name="depth">Depth.</param>
        /// <exception cref="T:System.Security.Cryptography.CryptographicException">The node is constructed.</exception>
        public override void UH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            // Contents start as an empty array, so a new node can be written without parsing. A
            // parse replaces them when it ends.
            BerReader.V(Asn1Type.Null, asn1Type, isConstructed);
            base.UH(asn1Type, isConstructed, depth);
        }

        /// <summary>
        /// Makes string of a Null node.
        /// </summary>
        public override string ToString()
        {
            // Fixed text, since a NULL carries no value.
            return "NULL";
        }
    }
}
