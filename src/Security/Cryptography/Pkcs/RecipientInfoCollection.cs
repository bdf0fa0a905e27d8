namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// A collection of <see cref="RecipientInfo"/> objects that can be encoded as a single Cryptographic Message Syntax object.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is used in implementation of the Cryptographic Message Syntax standard (RFC 2630), which defines
    /// ASN.1 encoded data format that can be used to digitally sign or encrypt arbitrary message.
    /// </para>
    /// </remarks>
    public class RecipientInfoCollection : CryptographicCollection, IAsn1Node
    {
        private readonly EnvelopedData m_parent;
        private bool m_hasOriginatorInfo;
        private readonly System.Collections.ArrayList m_otherRecipientInfos = new System.Collections.ArrayList();

        /// <summary>
        /// Initializes a new instance of the <see cref="RecipientInfoCollection"/> class.
        /// </summary>
        public RecipientInfoCollection()
            : base(Asn1Type.Set)
        {
            QK();
        }

        /// <summary>
        /// Recipients added through this instance are associated with the given message; the public
        /// constructor leaves no parent, so recipients added there get a null message.
        /// </summary>
        internal RecipientInfoCollection(EnvelopedData parent)
            : base(Asn1Type.Set)
        {
            m_parent = parent;
        }

        internal bool HasOriginatorInfo
        {
            get { return m_hasOriginatorInfo; }
        }

        /// <summary>
        /// Gets the recipient info at the specified index.
        /// </summary>
        /// <param name="index">The index to get the recipient info from.</param>
        public new RecipientInfo this[int index]
        {
            get { return ((RecipientInfo)base[index]); }
        }

        /// <summary>
        /// Adds the recipient info to the collection.
        /// </summary>
        /// <param name="recipientInfo">The recipient info to add.</param>
        public void Add(RecipientInfo recipientInfo)
        {
            if (recipientInfo == null)
                throw new System.ArgumentNullException("recipientInfo");
            // A recipient belongs to at most one message; Remove and RemoveAt clear the
            // association so it can be added to another collection.
            if (recipientInfo.Message != null)
                throw new System.Security.Cryptography.CryptographicException("The recipient was already associated with another message.");

            // The entry is added before the association is set, so if the add fails, the recipient
            // stays unassociated.
            MK(recipientInfo);
            recipientInfo.SetMessage(m_parent);
        }

        /// <summary>
        /// Removes the recipient info from the collection.
        /// </summary>
        /// <param name="recipientInfo">The recipient info to remove.</param>
        public void Remove(RecipientInfo recipientInfo)
        {
            if (recipientInfo == null)
                throw new System.ArgumentNullException("recipientInfo");
            if (!ReferenceEquals(recipientInfo.Message, m_parent))
                throw new System.Security.Cryptography.CryptographicException("The signer info is associated with another message.");

            // Every slot is scanned so that duplicate references are all removed; i is decremented
            // because removal shifts the next item into the current index.
            for (int i = 0; i < Count; i++)
            {
                if (base[i] == (object)recipientInfo)
                {
                    PK(i);
                    i--;
                    recipientInfo.SetMessage(null);
                }
            }
        }

        /// <summary>
        /// Removes the recipient info at the specified index.
        /// </summary>
        /// <param name="index">The index to remove the recipient info from.</param>
        public void RemoveAt(int index)
        {
            RecipientInfo recipientInfo = this[index];

            PK(index);

            recipientInfo.SetMessage(null);
        }


        IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
        {
            IAsn1Node ret;
            // Plain tags give key-transport entries. 65537 is the form matched by the explicit tag
            // 1 that YH writes for key-agreement entries, so the two must change together.
            if (tag < 65536)
            {
                ret = new KeyTransRecipientInfo();
                MK(ret);
            }
            else if (tag == 65537)
            {
                ret = new KeyAgreeRecipientInfo();
                MK(ret);
            }
            else
            {
                // Any other tagged entry is kept raw outside the typed list, so the indexer cannot
                // reach it, but YH writes it back.
                if (tag == 65539 ||
                    tag == 65540)
                    m_hasOriginatorInfo = true;

                ret = new Asn1RawNode();
                int linkNum = m_otherRecipientInfos.Add(ret);
            }
            return ret;
        }

        void IAsn1Node.YH(DerWriter output)
        {
            output.J();

            // Typed entries fill the first Count slots and raw entries follow. For example, two
            // typed entries and one raw entry give three slots, with the raw one at index 2. Raw
            // entries are therefore always written after typed ones, whatever their decoded order.
            IAsn1Node[] recipientInfos = new IAsn1Node[Count + m_otherRecipientInfos.Count];
            base.CopyTo(recipientInfos, 0);

            // encode all KeyAgreeRecipientInfo objects with EXPLICIT tagging as defined by the standard.

            for (int i = 0; i < Count; i++)
            {
                // Only the typed slots are wrapped; the raw entries copied next are left as read.
                if (recipientInfos[i] is KeyAgreeRecipientInfo)
                    recipientInfos[i] = new ImplicitTaggedNode(recipientInfos[i], 1, Asn1Type.Sequence);
            }

            // copy other recipient info objects to output array

            m_otherRecipientInfos.CopyTo(recipientInfos, Count);

            output.O(Asn1Type.Set, recipientInfos);
            output.L();
        }

        /// <summary>
        /// Copies all items in the collection to an array, starting from the specified index.
        /// </summary>
        /// <param name="array">The array to copy the items to.</param>
        /// <param name="index">The index to start copying items from.</param>
        public void CopyTo(RecipientInfo[] array, int index)
        {
            base.CopyTo(array, index);
        }
    }
}
