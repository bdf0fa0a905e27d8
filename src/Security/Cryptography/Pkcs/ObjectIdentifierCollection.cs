using System;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a sequence of object identifiers.
	/// </summary>
	internal class ObjectIdentifierCollection : CryptographicCollection, IAsn1Node
	{
		/// <summary>
		/// Inits.
		/// </summary>
		internal ObjectIdentifierCollection() : base(Asn1Type.Sequence)
		{
		}


		IAsn1Node IAsn1Node.VH(Asn1Type asn1Type, bool raw, int tag)
		{
			// Every item is treated as an object identifier whatever its type or tag, and is added
			// at once, so indexes follow the decoded order.
			IAsn1Node item = new ObjectIdentifierAsn1Type();
			base.MK(item);
			return item;
		}


		/// <summary>
		/// Gets or sets the object identifier at the specified index.
		/// </summary>
		public ObjectIdentifier this[int index]
		{
			get
			{
				return ((ObjectIdentifierAsn1Type)base[index]).Oid;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				// Setting replaces the coder at that index; null is rejected, just as in Add.
				base[index] = new ObjectIdentifierAsn1Type(value);
			}
		}


		/// <summary>
		/// Adds the object identifier.
		/// </summary>
		public void Add(ObjectIdentifier oid)
		{
			if (oid == null)
			{
				throw new ArgumentNullException("oid");
			}

			base.MK(new ObjectIdentifierAsn1Type(oid));
		}
	}
}
