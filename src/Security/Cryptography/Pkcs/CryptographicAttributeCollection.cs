using System.Runtime.CompilerServices;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a collection of <see cref="CryptographicAttributeNode"/> objects.
	/// </summary>
	public class CryptographicAttributeCollection : CryptographicCollection, IAsn1Node
	{
		internal CryptographicAttributeCollection() : base(Asn1Type.Set) { }

		/// <summary>
		/// Every decoded element becomes a CryptographicAttributeNode, whatever its tag.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int structureTag)
		{
			IAsn1Node item = new CryptographicAttributeNode();
			MK(item);
			return item;
		}

		/// <summary>
		/// Gets or sets <see cref="CryptographicAttributeNode"/> objects by index.
		/// </summary>
		/// <value>
		/// A <see cref="CryptographicAttributeNode"/> object.
		/// </value>
		[IndexerName("Item")]
		public CryptographicAttributeNode this[int index]
		{
			get { return (CryptographicAttributeNode)base[index]; }
			// Unlike Add, the setter does no null check.
			set { base[index] = value; }
		}

		/// <summary>
		/// Gets the attribute at the specified object identifier. 
		/// </summary>
		/// <value>
		/// A <see cref="CryptographicAttributeNode"/> object corresponding to attribute specified by <paramref name="oid"/> or returns null if the collection doesn't contain the specified attribute.
		/// </value>
		/// <exception cref="System.ArgumentNullException"><paramref name="oid"/> is a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic).</exception>
		[IndexerName("Item")]
		public CryptographicAttributeNode this[string oid]
		{
			get
			{
				if (oid == null)
					throw new System.ArgumentNullException("oid");

				// Gives the first match only, even when several attributes share the OID.
				foreach (CryptographicAttributeNode attribute in this)
				{
					// Exact, case-sensitive string comparison of the dotted OID form; no
					// normalisation is done.
					if (attribute.Oid.Value == oid)
					{
						return attribute;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Adds a <see cref="CryptographicAttributeNode"/> object to the <see cref="CryptographicAttributeCollection"/> collection.
		/// </summary>
		/// <param name="attribute">The <see cref="CryptographicAttributeNode"/> object to add to the collection.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="attribute"/> is a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic).</exception>
		public void Add(CryptographicAttributeNode attribute)
		{
			if (attribute == null)
				throw new System.ArgumentNullException("attribute");

			base.MK(attribute);
		}

		/// <summary>
		/// Removes a <see cref="CryptographicAttributeNode"/> object from the <see cref="CryptographicAttributeCollection"/> collection.
		/// </summary>
		/// <param name="attribute">The <see cref="CryptographicAttributeNode"/> object to remove from the collection.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="attribute"/> is a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic).</exception>
		public void Remove(CryptographicAttributeNode attribute)
		{
			if (attribute == null)
				throw new System.ArgumentNullException("attribute");

			base.NK(attribute);
		}

		/// <summary>
		/// Acts on every attribute with the given OID, not just the first.
		/// </summary>
		internal void NK(string oid)
		{
			if (oid == null)
				throw new System.ArgumentNullException("oid");

			// Count is read again on each pass because PK may change it.
			for (int i = 0; i < Count; i++)
			{
				if (this[i].Oid.Value == oid)
				{
					PK(i);
					// Step back so the item now at slot i is tested too; without this, adjacent
					// duplicates would be missed.
					i--;
				}
			}
		}

		/// <summary>
		/// Called when the enclosing structure has been parsed. Each attribute is built as its
		/// element arrives, so no buffered content is left to convert.
		/// </summary>
		internal void FillMembers()
		{
		}

		/// <summary>
		/// Copies all the items of the current <see cref="CryptographicAttributeCollection"/> to the specified single-dimensional array starting at the specified destination array index.
		/// </summary>
		/// <param name="array">The one-dimensional array that is the destination of the elements copied from this collection.</param>
		/// <param name="index">The zero-based index in <paramref name="array"/> at which copying begins.</param>
		public void CopyTo(CryptographicAttributeNode[] array, int index)
		{
			base.CopyTo(array, index);
		}
	}
}
