using Rebex.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a sequence holding an optional tagged octet string.
	/// </summary>
	internal class TaggedOctetString : IAsn1Node
	{
		private Asn1OctetString value;

		/// <summary>
		/// Inits with the octet string value.
		/// </summary>
		public TaggedOctetString(byte[] data)
		{
			this.value = new Asn1OctetString(data);
		}

		/// <summary>
		/// Inits.
		/// </summary>
		internal TaggedOctetString()
		{
		}

		/// <summary>
		/// Octet string value, or null when not present
		/// </summary>
		public byte[] Value
		{
			get
			{
				if (this.value == null)
				{
					return null;
				}

				return this.value.Contents;
			}
		}


		#region IAsn1Node Members

		void IAsn1Node.UH(Asn1Type asn1Type, bool raw, int tag)
		{
			BerReader.V(Asn1Type.Sequence, asn1Type, raw);
		}


		IAsn1Node IAsn1Node.VH(Asn1Type asn1Type, bool raw, int tag)
		{
			// Only a context-tagged [0] item is accepted; the wrapper reads its implicitly tagged
			// content as an OCTET STRING.
			if (tag == 65536)
			{
				this.value = new Asn1OctetString();
				return new ImplicitTaggedNode(this.value, 0, Asn1Type.OctetString);
			}
			return null;
		}


		void IAsn1Node.WH(byte[] buffer, int offset, int length)
		{
		}


		/// <summary>
		/// No check: the item is optional, and when it is absent Value returns null.
		/// </summary>
		void IAsn1Node.XH()
		{
		}


		void IAsn1Node.YH(DerWriter coder)
		{
			// The value is wrapped the same way as on decode, so encoding and decoding use the
			// same tag.
			coder.N(new IAsn1Node[] { new ImplicitTaggedNode(this.value, 0, Asn1Type.OctetString) });
		}
		#endregion
	}
}
