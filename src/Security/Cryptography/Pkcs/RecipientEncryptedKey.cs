/*
 * Reads and writes one recipient entry as an ASN.1 sequence: either an issuer-and-serial subject
 * identifier or a tagged key identifier, followed by an octet string. During decoding, VH returns
 * a child node for each element. It picks that node from the tag and from whether a key identifier
 * has already been seen. XH then turns a decoded key identifier into SubjectId. YH writes the same
 * two forms back, so it needs m_encCert, which only decoding sets.
 */
using System.Collections;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    internal class RecipientEncryptedKey : IAsn1Node
    {
        /// <summary>
        /// Set directly in the issuer-and-serial form, or by XH from m_keyIdentifier in the
        /// key-identifier form.
        /// </summary>
        private SubjectIdentifier m_subjectIdent;
        /// <summary>
        /// Null means the issuer-and-serial form; VH and YH both branch on this.
        /// </summary>
        private RecipientKeyIdentifier m_keyIdentifier;

        private Asn1OctetString m_encCert;

        public RecipientEncryptedKey()
        {
        }

        public SubjectIdentifier SubjectId
        {
            get { return (m_subjectIdent); }
        }

        /// <summary>
        /// m_encCert is assigned only in VH, so this value exists only after decoding.
        /// </summary>
        public byte[] EncryptedPrivateKey
        {
            get { return m_encCert.Contents; }
        }

        void IAsn1Node.UH(Asn1Type type, bool constructed, int tag)
        {
            BerReader.V(Asn1Type.Sequence, type, constructed);
        }

        IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
        {
            switch (tag)
            {
                // With no key identifier yet, tag 0 is the issuer-and-serial identifier; once the
                // 0x10000 case has set m_keyIdentifier, tag 0 goes to the encrypted key instead.
                case 0:
                    if (m_keyIdentifier == null)
                    {
                        m_subjectIdent = new SubjectIdentifier(SubjectIdentifierType.IssuerAndSerialNumber);
                        return (m_subjectIdent.GetCMSObject());
                    }
                    else
                    {
                        m_encCert = new Asn1OctetString();
                        return (m_encCert);
                    }

                // Paired with the explicit tag 0 that YH writes; the contents are decoded into
                // m_keyIdentifier.
                case 0x10000:
                    m_keyIdentifier = new RecipientKeyIdentifier();
                    return (new ImplicitTaggedNode(m_keyIdentifier, 0, Asn1Type.Sequence));

                // Tag 1 carries the encrypted key only in the issuer-and-serial form; in the
                // key-identifier form it gets null.
                case 1:
                    if (m_keyIdentifier == null)
                    {
                        m_encCert = new Asn1OctetString();
                        return (m_encCert);
                    }
                    else
                        return (null);
            }

            return (null);
        }

        void IAsn1Node.WH(byte[] ba, int offset, int length)
        {
        }

        /// <summary>
        /// In the key-identifier form SubjectId stays null until this runs, because VH fills only
        /// m_keyIdentifier.
        /// </summary>
        void IAsn1Node.XH()
        {
            if (m_keyIdentifier != null)
                m_subjectIdent = m_keyIdentifier.ExtractSubject();
        }

        /// <summary>
        /// The key identifier is written under the same tag 0 wrapper that VH unwraps, so encoding
        /// and decoding match.
        /// </summary>
        void IAsn1Node.YH(DerWriter output)
        {
            if (m_keyIdentifier == null)
                output.N(new IAsn1Node[] { m_subjectIdent.GetCMSObject(), m_encCert });
            else
                output.N(new IAsn1Node[] {
                                    new ImplicitTaggedNode(m_keyIdentifier, 0, Asn1Type.Sequence),
                                    m_encCert });
        }

        private class RecipientKeyIdentifier : IAsn1Node
        {
            private Asn1Time m_date;
            private Asn1RawNode m_otherAttribute;

            /// <summary>
            /// Created up front and always written by YH, so an encoding has this element even if
            /// tag 0 never arrived.
            /// </summary>
            private readonly Asn1OctetString m_subjectKeyIdentifier = new Asn1OctetString();

            public RecipientKeyIdentifier()
            {
            }

            public SubjectIdentifier ExtractSubject()
            {
                return new SubjectIdentifier(m_subjectKeyIdentifier);
            }

            void IAsn1Node.UH(Asn1Type type, bool constructed, int tag)
            {
                BerReader.V(Asn1Type.Sequence, type, constructed);
            }

            IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
            {
                switch (tag)
                {
                    case 0:
                        return (m_subjectKeyIdentifier);

                    // Tag 1 is the optional date or, when there is no date, the other attribute;
                    // the element type tells them apart.
                    case 1:
                        if (type == Asn1Type.GeneralizedTime)
                        {
                            m_date = new Asn1Time();
                            return (m_date);
                        }
                        else if (type == Asn1Type.Sequence)
                        {
                            m_otherAttribute = new Asn1RawNode();
                            return (m_otherAttribute);
                        }
                        else
                            return (null);

                    // Tag 2 is accepted only as the other attribute after a date; any other type
                    // or order gets null.
                    case 2:
                        if ((m_date != null) && (type == Asn1Type.Sequence))
                        {
                            m_otherAttribute = new Asn1RawNode();
                            return (m_otherAttribute);
                        }
                        else
                            return (null);
                }

                return (null);
            }

            void IAsn1Node.WH(byte[] ba, int offset, int length)
            {
            }

            void IAsn1Node.XH()
            {
            }

            void IAsn1Node.YH(DerWriter output)
            {
                // The order follows the decoding tags: key identifier, then optional date, then
                // optional attribute.
                System.Collections.ArrayList list = new System.Collections.ArrayList();
                list.Add(m_subjectKeyIdentifier);
                if (m_date != null)
                    list.Add(m_date);
                if (m_otherAttribute != null)
                    list.Add(m_otherAttribute);
                output.O(Asn1Type.Sequence, list);
            }
        }
    }
}
