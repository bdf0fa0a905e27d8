using System;
using System.Collections;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a node in a cryptographic attribute.
	/// </summary>
	public class CryptographicAttributeNode : IAsn1Node
	{
		private ObjectIdentifierAsn1Type AttributeObject;
		private readonly CryptographicAttributeValueCollection AttributeValue = new CryptographicAttributeValueCollection();

		internal CryptographicAttributeNode() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="CryptographicAttributeNode"/> class using an object identifier and a collection of attribute values.
		/// </summary>
		/// <param name="oid">An object identifier specifying the type of the attribute.</param>
		/// <param name="values">A collection of attribute values corresponding to the attribute type.</param>
		/// <exception cref="ArgumentNullException"><paramref name="oid"/> is a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic). -or- <paramref name="values"/> is a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic).</exception>
		/// <exception cref="ArgumentException"><paramref name="values" /> collection contains a value that is not an array of bytes.</exception>
		public CryptographicAttributeNode(ObjectIdentifier oid, ICollection values) : this(oid, GetBytes(values)) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="CryptographicAttributeNode"/> class using an object identifier and an array of attribute values.
		/// </summary>
		/// <param name="oid">An object identifier specifying the type of the attribute.</param>
		/// <param name="values">An array of attribute values corresponding to the attribute type.</param>
		/// <exception cref="ArgumentNullException"><paramref name="oid"/> is a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic). -or- <paramref name="values"/> is a <see langword="null" /> reference (<see langword="Nothing" /> in Visual Basic).</exception>
		public CryptographicAttributeNode(ObjectIdentifier oid, params byte[][] values)
		{
			if (oid == null) throw new ArgumentNullException("oid");
			if (values == null) throw new ArgumentNullException("values");

			// The type is required, but values may be empty, giving an attribute with no values.
			this.AttributeObject = new ObjectIdentifierAsn1Type(oid);
			for (int i = 0; i < values.Length; i++)
			{
				// Each raw value is wrapped in its own Asn1RawNode node, in array order.
				Asn1RawNode ca = new Asn1RawNode();
				BerReader.T(ca, values[i]);
				this.AttributeValue.MK(ca);
			}
		}

		/// <summary>
		/// Every item is checked before anything is copied, so a mixed collection throws
		/// ArgumentException without a partial result.
		/// </summary>
		private static byte[][] GetBytes(ICollection data)
		{
			byte[][] ret = new byte[data.Count][];
			foreach (object item in data)
			{
				if (!(item is byte[]))
				{
					throw new ArgumentException("The collection contains a value that is not an array of bytes.", "values");
				}
			}
			data.CopyTo(ret, 0);
			return ret;
		}

		/// <summary>
		/// Gets the attribute type in object identifier form.
		/// </summary>
		/// <value>
		/// An <see cref="ObjectIdentifier"/> object representing the attribute type.
		/// </value>
		public ObjectIdentifier Oid { get { return this.AttributeObject == null ? null : this.AttributeObject.Oid; } }

		/// <summary>
		/// Gets a collection of attribute values.
		/// </summary>
		/// <value>
		/// A <see cref="CryptographicAttributeValueCollection"/> object.
		/// </value>
		public CryptographicAttributeValueCollection Values { get { return this.AttributeValue; } }

		/// <summary>
		/// Gives an empty array, never null, when there are no values; otherwise only the first
		/// value.
		/// </summary>
		internal byte[] OL { get { return this.AttributeValue.Count == 0 ? new byte[] { } : this.AttributeValue[0]; } }

		/// <summary>
		/// The clone shares this node's AttributeObject instance but gets new Asn1RawNode wrappers and its
		/// own value collection.
		/// </summary>
		internal CryptographicAttributeNode PI()
		{
			CryptographicAttributeNode clone = new CryptographicAttributeNode();
			clone.AttributeObject = this.AttributeObject;
			for (int i = 0; i < this.AttributeValue.Count; i++)
			{
				byte[] copy = this.AttributeValue[i];
				clone.AttributeValue.MK(new Asn1RawNode(copy));
			}
			return clone;
		}

		#region ASN.1

		void IAsn1Node.UH(Asn1Type type, bool isImplicit, int structureTag)
		{
			BerReader.V(Asn1Type.Sequence, type, isImplicit);
		}

		/// <summary>
		/// Tag 0 replaces the type object and tag 1 fills the existing value set, so decoding adds
		/// to any values already present.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int structureTag)
		{
			switch (structureTag)
			{
				case 0:
					this.AttributeObject = new ObjectIdentifierAsn1Type();
					return this.AttributeObject;
				case 1:
					return this.AttributeValue;
				default:
					return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int index, int count)
		{
		}

		/// <summary>
		/// A decoded attribute must have a type; an empty value set is accepted.
		/// </summary>
		void IAsn1Node.XH()
		{
			if (this.AttributeObject == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Cryptographic attribute does not contain a type.");
			}
		}

		void IAsn1Node.YH(DerWriter encoder)
		{
			// Type first, then the value set; decoding relies on the same order.
			encoder.N(this.AttributeObject, this.AttributeValue);
		}

		#endregion
	}
}
