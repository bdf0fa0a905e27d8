namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a collection of attribute values for a specific registered attribute.
	/// </summary>
	public class CryptographicAttributeValueCollection : CryptographicCollection, IAsn1Node
	{
		/// <summary>
		/// Internal constructor, so value collections exist only inside attribute nodes.
		/// </summary>
		internal CryptographicAttributeValueCollection() : base(Asn1Type.Set) { }

		/// <summary>
		/// Each decoded element is appended as a Asn1RawNode. The node constructor also adds only Asn1RawNode items,
		/// so the indexer cast holds.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int structureTag)
		{
			IAsn1Node value = new Asn1RawNode();
			MK(value);
			return value;
		}

		/// <summary>
		/// Gets the attribute value at the specified index of this collection.
		/// </summary>
		/// <value>
		/// An array of bytes containing the requested attribute value.
		/// </value>
		public byte[] this[int index]
		{
			// Gives the stored byte array of the Asn1RawNode at that index.
			get { return ((Asn1RawNode)base[index]).Value; }
		}

		/// <summary>
		/// Copies all the elements of the current collection to the specified single-dimensional array starting at the specified destination array index.
		/// </summary>
		/// <param name="array">The one-dimensional array that is the destination of the elements copied from this collection.</param>
		/// <param name="index">The zero-based index in <paramref name="array"/> at which copying begins.</param>
		public void CopyTo(byte[][] array, int index)
		{
			base.CopyTo(array, index);
		}
	}
}
