using System;
namespace Rebex.Security.Certificates
{
    using Rebex.Security.Cryptography.Pkcs;
    /// <summary>
    /// A collection of <see cref="CrlDistributionPoint" />.
    /// </summary>
    public class CrlDistributionPointCollection : Cryptography.CryptographicCollection, IAsn1Node
    {
        /// <summary>
        /// Constructs a new, empty collection.
        /// </summary>
        public CrlDistributionPointCollection() : base(Asn1Type.Sequence)
        {
        }

        /// <summary>
        /// Tag and type are ignored. Every element asked for here becomes a new
        /// CrlDistributionPoint, which is passed to MK before being returned.
        /// </summary>
        IAsn1Node Rebex.Security.Cryptography.Pkcs.IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
        {
            IAsn1Node distributionPoint = new CrlDistributionPoint();
            MK(distributionPoint);
            return distributionPoint;
        }

        /// <summary>
        /// Adds new item to the set.
        /// </summary>
        /// <param name="distributionPoint">The item to add.</param>
        public void Add(CrlDistributionPoint distributionPoint)
        {
            // Null is rejected here so it never reaches MK or NK.
            if (distributionPoint == null)
            {
                throw new ArgumentNullException("distributionPoint");
            }
            MK(distributionPoint);
        }

        /// <summary>
        /// Removes specific item from the set.
        /// </summary>
        /// <param name="distributionPoint">The item to remove.</param>
        public void Remove(CrlDistributionPoint distributionPoint)
        {
            if (distributionPoint == null)
            {
                throw new ArgumentNullException("distributionPoint");
            }
            NK(distributionPoint);
        }

        /// <summary>
        /// Removes all items from the set.
        /// </summary>
        public void Clear()
        {
            QK();
        }

        /// <summary>
        /// Gets <see cref="CrlDistributionPoint"/> item at a specified index.
        /// </summary>
        /// <param name="index">The index of required item.</param>
        /// <returns><see cref="CrlDistributionPoint"/> at <paramref name="index"/>.</returns>
        public new CrlDistributionPoint this[int index]
        {
            get
            {
                // Items from Add and VH are CrlDistributionPoint instances, so for them this cast
                // succeeds.
                CrlDistributionPoint value = (CrlDistributionPoint)base[index];
                return value;
            }
        }

        void IAsn1Node.XH()
        {
        }

        /// <summary>
        /// Copies the items from this collection to the specified array.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="index">Index at which to start copying.</param>
        public void CopyTo(CrlDistributionPoint[] array, int index)
        {
            base.CopyTo(array, index);
        }
    }

    /// <summary>
    /// Represents one CRL distribution point for a certificate.
    /// </summary>
    public class CrlDistributionPoint : IAsn1Node
	{
        /// <summary>
        /// Stays null after the internal constructor until tag 0x010000 is read. Url then returns
        /// null.
        /// </summary>
        CrlDistributionPointName pointName;
        Asn1RawNode reasons;
        Asn1RawNode crlIssuer;

        /// <summary>
        /// Initializes a new instance of the <see cref="CrlDistributionPoint"/> class.
        /// Internal constructor.
        /// </summary>
        internal CrlDistributionPoint()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CrlDistributionPoint"/> class.
        /// </summary>
        /// <param name="url">The URL of the distribution point.</param>
        public CrlDistributionPoint(string url)
        {
            // Goes through the BL setter, which also clears any relative name.
            pointName = new CrlDistributionPointName();
            pointName.BL = url;
        }

        /// <summary>
        /// URL of the CRL distribution point.
        /// </summary>
        public string Url
        {
            get
            {
                if (pointName == null)
                {
                    return null;
                }

                return pointName.BL;
            }
        }

        void IAsn1Node.UH(Asn1Type type, bool constructed, int tag)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
        }

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
		{
			// Tags 0x010000 to 0x010002 map to numbers 0 to 2 for pointName, reasons and
			// crlIssuer. A repeated tag replaces the earlier field. Any other tag returns null.
			switch (tag) {
                case 0x010000:
                    this.pointName = new CrlDistributionPointName();
                    return new ExplicitTaggedNode(this.pointName, 0);
                case 0x010001:
                    this.reasons = new Asn1RawNode();
                    return new ExplicitTaggedNode(this.reasons, 1);
                case 0x010002:
                    this.crlIssuer = new Asn1RawNode();
                    return new ExplicitTaggedNode(this.crlIssuer, 2);
            }
			return null;
        }

		void IAsn1Node.WH(byte[] buffer, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			// Only pointName is written, under number 0, and only when there is one. The reasons
			// and crlIssuer that were read are not written.
			writer.N(this.pointName == null ? new IAsn1Node[0] : new IAsn1Node[] { new ExplicitTaggedNode(this.pointName, 0) });
		}
	}

    /// <summary>
    /// Holds either fullName or relativeName. current marks the one selected by UH, and later VH,
    /// WH and XH calls are forwarded to it.
    /// </summary>
    class CrlDistributionPointName : Rebex.Security.Cryptography.Pkcs.IAsn1Node
    {
        IA5StringCollection fullName;
        Asn1RawNode relativeName;
        IAsn1Node current;

        public CrlDistributionPointName()
        {
        }

        /// <summary>
        /// The URL of this CRL distribution point.
        /// </summary>
        public string BL
        {
            get
            {
                if (fullName == null)
                {
                    return null;
                }
                // Gives the first entry selected by GeneralNameType.C. It returns null when fullName is absent
                // or has no such entry.
                string[] array = fullName.GetValues(GeneralNameType.C);
                if (array.Length == 0)
                {
                    return null;
                }
                return array[0];
            }
            set
            {
                // Clearing relativeName keeps the name single, and YH would prefer fullName
                // anyway.
                this.relativeName = null;
                fullName = new IA5StringCollection();
                fullName.Add(value, GeneralNameType.C);
            }
        }

        void IAsn1Node.UH(Asn1Type type, bool constructed, int tag)
        {
            BerReader.V(Asn1Type.Tagged, type, constructed);
            // Tag 0x010000 reads fullName as a Sequence and 0x010001 reads relativeName as a Set.
            // The type is rewritten before forwarding, and any other tag throws.
            switch (tag) {
                case 0x010000:
                    this.current = (fullName = new IA5StringCollection());
                    type = Asn1Type.Sequence;
                    break;
                case 0x010001:
                    this.current = (relativeName = new Asn1RawNode());
                    type = Asn1Type.Set;
                    break;
                default:
                    throw new Exception();
            }
            this.current.UH(type, constructed, tag);
        }

        IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
        {
            // current is null until UH runs, so calling this first throws NullReferenceException.
            return this.current.VH(type, constructed, tag);
        }

        void IAsn1Node.WH(byte[] buffer, int offset, int count)
        {
            this.current.WH(buffer, offset, count);
        }

        void IAsn1Node.XH()
        {
            this.current.XH();
        }

        void IAsn1Node.YH(DerWriter writer)
        {
            // fullName wins if both are set. It is written under 0, and relativeName under 1.
            if (fullName != null) {
                writer.R(0, fullName);
                return;
            }
            writer.R(1, relativeName);
        }
    }
}
