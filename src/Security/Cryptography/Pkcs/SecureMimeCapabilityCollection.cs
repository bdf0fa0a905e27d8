using System;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Collection of S/MIME capabilities.
	/// </summary>
	/// <remarks>
	/// This is the actual list being referenced as S/MIME capabilities in many places (PKCS#10, S/MIME messages).
	/// </remarks>
	public class SecureMimeCapabilityCollection : CryptographicCollection, IAsn1Node
	{
		internal SecureMimeCapabilityCollection()
			: base(Asn1Type.Sequence)
		{
		}

		/// <summary>
		/// Called while decoding for every child element, whatever its type or tag. Each child
		/// becomes a new SecureMimeCapability and joins the collection before its content is read.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
		{
			IAsn1Node item = new SecureMimeCapability();
			MK(item);
			return item;
		}

		/// <summary>
		/// Gets or sets the <see cref="SecureMimeCapability"/> with the specified index.
		/// </summary>
		/// <value>The SecureMimeCapability cell.</value>
		public SecureMimeCapability this[int index]
		{
			get
			{
				return (SecureMimeCapability)base[index];
			}
			set
			{
				// Null entries are refused so that the OID lookup and the casts can use every
				// element without a check.
				if (value == null)
					throw new ArgumentNullException("value");

				base[index] = value;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="SecureMimeCapability"/> with the specified OID (or null in case it is not found).
		/// </summary>
		/// <value>The SecureMimeCapability cell.</value>
		public SecureMimeCapability this[string oid]
		{
			get
			{
				if (oid == null)
					throw new ArgumentNullException("oid");

				// Linear scan that returns the first match, so among duplicate OIDs only the
				// earliest is found. The comparison is exact and ordinal.
				foreach (SecureMimeCapability cap in this)
				{
					if (cap.Oid.Value == oid)
						return cap;
				}

				return null;
			}
		}

		/// <summary>
		/// Adds an item to the SecureMimeCapabilityCollection.
		/// </summary>
		/// <param name="capability">The capability.</param>
		public void Add(SecureMimeCapability capability)
		{
			if (capability == null)
				throw new ArgumentNullException("capability");

			MK(capability);
		}

		/// <summary>
		/// Removes the given capability from the collection.
		/// </summary>
		/// <param name="capability">The capability.</param>
		public void Remove(SecureMimeCapability capability)
		{
			if (capability == null)
				throw new ArgumentNullException("capability");

			NK(capability);
		}

		/// <summary>
		/// Copies the elements of the SecureMimeCapabilityCollection to an Array, starting at a particular Array index.
		/// </summary>
		/// <param name="array">The array to which to copy.</param>
		/// <param name="index">The index to start at.</param>
		public void CopyTo(SecureMimeCapability[] array, int index)
		{
			base.CopyTo(array, index);
		}
	}
}
