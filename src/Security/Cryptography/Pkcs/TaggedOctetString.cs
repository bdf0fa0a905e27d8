using Rebex.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a sequence holding an optional tagged octet string.
	/// </summary>
	internal class TaggedOctetString : ISimpleTypeReceiver
	{
		private OctetStringCoder value;

		/// <summary>
		/// Inits with the octet string value.
		/// </summary>
		public TaggedOctetString(byte[] data)
		{
			this.value = new OctetStringCoder(data);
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

				return this.value.Value;
			}
		}


		#region ISimpleTypeReceiver Members

		void ISimpleTypeReceiver.OpenData(Asn1Type asn1Type, bool raw, int tag)
		{
			ObjectCoder.VerifyAsn1Type(Asn1Type.Sequence, asn1Type, raw);
		}


		ISimpleTypeReceiver ISimpleTypeReceiver.GetItemReceiver(Asn1Type asn1Type, bool raw, int tag)
		{
			// Only a context-tagged [0] item is accepted; the wrapper reads its implicitly tagged
			// content as an OCTET STRING.
			if (tag == 65536)
			{
				this.value = new OctetStringCoder();
				return new UniversalBinaryCoder(this.value, 0, Asn1Type.OctetString);
			}
			return null;
		}


		void ISimpleTypeReceiver.WriteData(byte[] buffer, int offset, int length)
		{
		}


		/// <summary>
		/// No check: the item is optional, and when it is absent Value returns null.
		/// </summary>
		void ISimpleTypeReceiver.GotData()
		{
		}


		void ISimpleTypeReceiver.EncodeData(Asn1BerEncoder coder)
		{
			// The value is wrapped the same way as on decode, so encoding and decoding use the
			// same tag.
			coder.WriteSequence(new ISimpleTypeReceiver[] { new UniversalBinaryCoder(this.value, 0, Asn1Type.OctetString) });
		}
		#endregion
	}
}
