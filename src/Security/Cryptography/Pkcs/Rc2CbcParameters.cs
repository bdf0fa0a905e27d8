/*
 * Holds RC2-CBC parameters as an integer code and an octet string. The key-length constructor maps
 * 40, 64 and 128 bits to the codes 160, 120 and 58, and LL maps those codes back, so any other
 * length or code throws. The parameterless constructor creates empty fields for decoding to fill.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	internal class Rc2CbcParameters : IAsn1Node
	{
		private readonly Asn1Integer algorithmIdentifier;
		private readonly Asn1OctetString Key;

		public Rc2CbcParameters()
		{
			this.algorithmIdentifier = new Asn1Integer();
			this.Key = new Asn1OctetString();
		}

		public Rc2CbcParameters(int keyLength, byte[] key)
		{
			// Example: keyLength 64 stores 120, and LL later reads 120 back as 64.
			switch (keyLength)
			{
				case 40: this.algorithmIdentifier = new Asn1Integer(160); break;
				case 64: this.algorithmIdentifier = new Asn1Integer(120); break;
				case 128: this.algorithmIdentifier = new Asn1Integer(58); break;
				default: throw new System.Security.Cryptography.CryptographicException("Invalid RC2 key length encountered.");
			}

			this.Key = new Asn1OctetString(key, true);
		}

		public int LL
		{
			get
			{
				// A decoded code outside 160, 120 and 58 passes XH without error and only throws
				// here, when LL is read.
				switch (this.algorithmIdentifier.ToInt32())
				{
					case 160: return 40;
					case 120: return 64;
					case 58: return 128;
				}

				throw new System.Security.Cryptography.CryptographicException("Invalid RC2 key length encountered.");
			}
		}

		public byte[] ML { get { return this.Key.Contents; } }

		#region ASN.1

		void IAsn1Node.UH(Asn1Type type, bool isImplicit, int structureTag)
		{
			BerReader.V(Asn1Type.Sequence, type, isImplicit);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int structureTag)
		{
			// Decoding fills the field objects created by the parameterless constructor instead of
			// replacing them, which works because both fields are readonly.
			switch (structureTag)
			{
				case 0: return this.algorithmIdentifier;
				case 1: return this.Key;
				default: return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int index, int count)
		{
		}

		void IAsn1Node.XH()
		{
		}

		void IAsn1Node.YH(DerWriter encoder)
		{
			encoder.J();
			encoder.N(this.algorithmIdentifier, this.Key);
			encoder.L();
		}

		#endregion
	}
}
