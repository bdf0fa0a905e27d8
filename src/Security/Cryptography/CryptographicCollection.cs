using System;
using System.Collections;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;


namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Base class for lists of cryptographic objects.
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
	public abstract class CryptographicCollection : ICollection, IAsn1Node
	{
		/// <summary>
		/// Untyped storage. Each subclass checks element types in its public members.
		/// </summary>
		private readonly ArrayList _items = new ArrayList();
		private readonly Asn1Type _asn1Type;
		/// <summary>
		/// Only KK writes this field, and only to true, so a collection never leaves read-only mode
		/// once it is set.
		/// </summary>
		private bool _readOnly;

		internal CryptographicCollection(Asn1Type asn1Type)
		{
			this._asn1Type = asn1Type;
		}

		internal ArrayList IK
		{
			get { return _items; }
		}

		#region ASN1

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			// Checks that the incoming tag matches the constructed type fixed at construction.
			BerReader.V(this._asn1Type, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			// The base class cannot create elements. Each subclass re-implements VH to create and
			// add one element for each entry in the encoding.
			throw new NotSupportedException("The collection does not implement an ASN.1 parser.");
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
		}

		#endregion

		/// <summary>
		/// Gets the number of elements contained in the collection.
		/// </summary>
		/// <value>The number of elements contained in the collection.</value>
		public int Count
		{
			get { return _items.Count; }
		}

		/// <summary>
		/// Returns an enumerator that can be used to iterate through the collection.
		/// </summary>
		/// <returns>An enumerator object that implements <see cref="IEnumerator"/>.</returns>
		public IEnumerator GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		/// <summary>
		/// Gets or sets the element at the specified index of the collection.
		/// </summary>
		/// <param name="index">
		/// The zero-based index of the element to get or set.
		/// </param>
		/// <value>The element at the specified index.</value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// index is less than zero or index is
		/// equal to or greater than <see cref="Count"/>.
		/// </exception>
		[System.Runtime.CompilerServices.IndexerName("JK")]
		internal object this[int index]
		{
			get { return _items[index]; }
			set
			{
				// The read-only check runs before the slot is replaced, so a failed set leaves the
				// list unchanged.
				LK();
				_items[index] = value;
			}
		}

		internal void KK()
		{
			_readOnly = true;
		}

		internal void LK()
		{
			if (_readOnly)
				throw new CryptographicException("Collection is read-only.");
		}

		internal void MK(object item)
		{
			LK();
			_items.Add(item);
		}

		internal void NK(object item)
		{
			LK();
			// ArrayList.Remove drops only the first element that Equals the item, and does nothing
			// if none matches.
			_items.Remove(item);
		}

		internal void PK(int index)
		{
			LK();
			// ArrayList.RemoveAt throws ArgumentOutOfRangeException when the index is outside
			// 0..Count-1.
			_items.RemoveAt(index);
		}

		internal void QK()
		{
			_items.Clear();
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			// Items are written in list order under the type given to the constructor: Set for
			// certificates, Sequence for extensions.
			writer.O(_asn1Type, _items);
		}


		#region ICollection Members

		/// <summary>
		/// Gets a value indicating whether access to the collection is synchronized (thread safe).
		/// </summary>
		/// <value>This property is always false.</value>
		public bool IsSynchronized
		{
			get { return _items.IsSynchronized; }
		}

		/// <summary>
		/// Copies the elements of the collection to an <see cref="Array"/>, starting at a particular index.
		/// </summary>
		/// <param name="array">The destination <see cref="Array"/>.</param>
		/// <param name="index">The zero-based index in <paramref name="array"/> at which copying begins.</param>
		/// <exception cref="ArgumentNullException"><paramref name="array"/> is a null reference.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="array"/> is multidimensional.</exception>
		/// <exception cref="ArgumentException">The specified <paramref name="index"/> is equal to or greater than the length of the <paramref name="array"/>.</exception>
		public void CopyTo(Array array, int index)
		{
			_items.CopyTo(array, index);
		}

		#endregion

		#region ICollection Members


		/// <summary>
		/// Gets an object that can be used to synchronize access to the <see cref="ICollection"/>.
		/// </summary>
		/// <value><see cref="ICollection"/>.</value>
		public object SyncRoot
		{
			get { return _items.SyncRoot; }
		}

		#endregion
	}
}
