using System;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a sequence of object identifiers.
	/// </summary>
	internal class ObjectIdentifierCollection : CryptographicCollection, ISimpleTypeReceiver
	{
		/// <summary>
		/// Inits.
		/// </summary>
		internal ObjectIdentifierCollection() : base(Asn1Type.Sequence)
		{
		}


		ISimpleTypeReceiver ISimpleTypeReceiver.GetItemReceiver(Asn1Type asn1Type, bool raw, int tag)
		{
			// Every item is treated as an object identifier whatever its type or tag, and is added
			// at once, so indexes follow the decoded order.
			ISimpleTypeReceiver item = new ObjectIdentifierCoder();
			base.Add(item);
			return item;
		}


		/// <summary>
		/// Gets or sets the object identifier at the specified index.
		/// </summary>
		public ObjectIdentifier this[int index]
		{
			get
			{
				return ((ObjectIdentifierCoder)base[index]).Value;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				// Setting replaces the coder at that index; null is rejected, just as in Add.
				base[index] = new ObjectIdentifierCoder(value);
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

			base.Add(new ObjectIdentifierCoder(oid));
		}
	}
}
