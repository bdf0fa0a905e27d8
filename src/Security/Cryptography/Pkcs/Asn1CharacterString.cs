using System;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Represents Universal character string ASN.1 types. The raw octets contents can be
    /// converted to .Net <see cref="T:System.String" /> class using property <see cref="Value"/>.
    /// </summary>
    internal class Asn1CharacterString : Asn1PrimitiveNode
    {
        /// <summary>
        /// Constructs a new character string node.
        /// </summary>
        /// <param name="type">ASN.1 type of the node. If the type is not one of
        /// the character string types (TeletexString, BmpString, etc.), the
        /// contained string is not decoded.</param>
        /// <param name="contents">The contents.</param>
        public Asn1CharacterString(Asn1Type type, byte[] contents)
            : base(type, contents)
        {
        }

        /// <summary>
        /// Constructs a new character string node for use with resolving.
        /// </summary>
        public Asn1CharacterString()
        {
        }

        /// <summary>
        /// Called to signal the start of resolving process.
        /// </summary>
        /// <param name="asn1Type">The type of the node.</param>
        /// <param name="isConstructed">Flag indicating whether the node is primitive or constructed.</param>
        /// <param name="depth">Depth.</param>
        public override void UH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            BerReader.V(Asn1Type.AnyString, asn1Type, isConstructed);
            // Only these types are decoded to text. Any other accepted type leaves Value null.
            switch (asn1Type)
            {
                case Asn1Type.BmpString:
                    this.encoding = Encoding.BigEndianUnicode;
                    break;
                case Asn1Type.IA5String:
                case Asn1Type.PrintableString:
                    // IA5String and PrintableString are both read as ASCII.
                    this.encoding = EncodingTools.ASCII;
                    break;
                case Asn1Type.T61String:
                    // T61String is decoded here as ISO-8859-1.
                    this.encoding = EncodingTools.GetEncoding("iso-8859-1");
                    break;
                case Asn1Type.Utf8String:
                    this.encoding = Encoding.UTF8;
                    break;
                default:
                    this.encoding = null;
                    break;
            }
            base.UH(asn1Type, isConstructed, depth);
        }

        /// <summary>
        /// Set in UH and used in XH; null means the contents are not decoded.
        /// </summary>
        private Encoding encoding;

        private string text;

        /// <summary>
        /// Notify resolving process about end of primitive node.
        /// </summary>
        public override void XH()
        {
            // base.XH must run first so that Contents holds the joined bytes before decoding.
            base.XH();
            if (this.encoding != null)
            {
                // Decoding happens only at the end of a parse. A node built with the two-argument
                // constructor therefore has a null Value.
                this.text = this.encoding.GetString(this.Contents, 0, this.Contents.Length);
            }
        }

        /// <summary>
        /// Gets contained string.
        /// </summary>
        public string Value
        {
            get
            {
                return this.text;
            }
        }

        /// <summary>
        /// Same as <see cref="Value" />, but returns an empty string instead of null.
        /// </summary>
        /// <returns>String representation of the node.</returns>
        public override string ToString()
        {
            // Value stays null for undecoded types, and ToString maps that to an empty string.
            if (this.text == null)
            {
                return "";
            }
            return this.text;
        }

        /// <summary>
        /// Same as Der.Read(byte[]), but returns this type.
        /// </summary>
        /// <param name="der">Source DER encoded data.</param>
        /// <returns>Created node.</returns>
        public static Asn1CharacterString Read(byte[] der)
        {
            Asn1CharacterString node = new Asn1CharacterString();
            // der must not be null, since its Length is read before parsing.
            BerReader.T(node, der, 0, der.Length);
            return node;
        }
    }
}
