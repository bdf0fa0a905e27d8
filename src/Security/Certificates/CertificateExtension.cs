using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;


namespace Rebex.Security.Certificates
{
	/// <summary>
	/// X.509 extension.
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
	public class CertificateExtension : IAsn1Node
	{
		private ObjectIdentifierAsn1Type _oid;
		private Asn1Boolean _critical;
		private Asn1OctetString _value;
		private byte[] _valueCopy;

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateExtension"/> class.
		/// </summary>
		/// <param name="oid">OBJECT IDENTIFIER of extension.</param>
		/// <param name="critical">Is extension critical?</param>
		/// <param name="data">Value of extension.</param>
		public CertificateExtension(string oid, bool critical, byte[] data)
			: this(new ObjectIdentifier(oid), critical, data)
		{
		}

		internal CertificateExtension(ObjectIdentifier oid, bool critical, byte[] data)
		{
			_oid = new ObjectIdentifierAsn1Type(oid);
			// A false flag leaves _critical null. Serialization then leaves out the BOOLEAN,
			// following the DER rule that a DEFAULT FALSE value is not encoded.
			if (critical)
				_critical = new Asn1Boolean(critical);
			_value = new Asn1OctetString(data);
		}

		internal CertificateExtension()
		{
		}

		/// <summary>
		/// Creates a new <see cref="CertificateExtension"/>
		/// with the Extended Key Usage extension.
		/// </summary>
		/// <param name="critical">Extension criticalness flag.</param>
		/// <param name="usages">OBJECT IDENTIFIERs of extended key usages.</param>
		public static CertificateExtension EnhancedKeyUsage(bool critical, params string[] usages)
		{
			var usageList = new ObjectIdentifierCollection();
			foreach (var usage in usages)
			{
				ObjectIdentifier usageOid = new ObjectIdentifier(usage);
				usageList.Add(usageOid);
			}
			// A null usages array throws NullReferenceException in the foreach. An empty array
			// gives an empty SEQUENCE.
			return new CertificateExtension(new ObjectIdentifier("2.5.29.37"), critical, DerWriter.W(usageList));
		}

		/// <summary>
		/// Creates a new <see cref="CertificateExtension"/>
		/// with the Key Usage extension.
		/// </summary>
		/// <param name="usage">Usage bits.</param>
		public static CertificateExtension KeyUsage(KeyUses usage)
		{
			Asn1BitString bits = EncodeKeyUsage(usage);
			// Key Usage is always marked critical. No overload lets callers change this.
			return new CertificateExtension(new ObjectIdentifier("2.5.29.15"), true, bits.GetDerEncoding());
		}

		private static Asn1BitString EncodeKeyUsage(KeyUses usage)
		{
			// Only the low 16 bits can be encoded. Any higher flag bits are dropped.
			int value = (int)usage & 65535;
			int bitCount = 0;
			// The checks run in bit order, lowest first, and each later match overwrites the
			// earlier one. bitCount ends as the 1-based position of the highest set usage, which
			// keeps the BIT STRING minimal. With only DigitalSignature and KeyEncipherment set,
			// bitCount is 3 and 5 trailing bits are unused.
			if ((usage & KeyUses.DigitalSignature) != 0)
				bitCount = 1;
			if ((usage & KeyUses.NonRepudiation) != 0)
				bitCount = 2;
			if ((usage & KeyUses.KeyEncipherment) != 0)
				bitCount = 3;
			if ((usage & KeyUses.DataEncipherment) != 0)
				bitCount = 4;
			if ((usage & KeyUses.KeyAgreement) != 0)
				bitCount = 5;
			if ((usage & KeyUses.KeyCertSign) != 0)
				bitCount = 6;
			if ((usage & KeyUses.CrlSign) != 0)
				bitCount = 7;
			if ((usage & KeyUses.EncipherOnly) != 0)
				bitCount = 8;
			if ((usage & KeyUses.DecipherOnly) != 0)
				bitCount = 9;
			// Up to 8 named bits fit in one byte. Only DecipherOnly needs a second byte.
			if (bitCount <= 8)
			{
				return new Asn1BitString(new byte[] { (byte)value }, 8 - bitCount);
			}
			// The low byte is written first. With DecipherOnly set, bitCount is 9 and 7 bits of
			// the second byte are unused.
			return new Asn1BitString(new byte[] { (byte)(value & 255), (byte)((value >> 8) & 255) }, 16 - bitCount);
		}

		/// <summary>
		/// Gets the OBJECT IDENTIFIER of the extension.
		/// </summary>
		/// <value>OBJECT IDENTIFIER.</value>
		public string Oid
		{
			get { return _oid.Oid.Value; }
		}




		/// <summary>
		/// Gets a value indicating whether the extension is critical.
		/// </summary>
		/// <value>Criticality flag.</value>
		public bool Critical
		{
			get
			{
				if (_critical == null)
					return false;
				// An absent BOOLEAN reads as false, matching its DER default.
				return _critical.GetValue();
			}
		}

		/// <summary>
		/// Gets the value of the extension.
		/// </summary>
		/// <value>Value.</value>
		public byte[] Value
		{
			get
			{
				// The value is cloned once and the copy is cached. Callers share that copy, so
				// changes to it persist between reads but never reach _value.
				if (_valueCopy == null)
					_valueCopy = (byte[])_value.Contents.Clone();
				return _valueCopy;
			}
		}

		#region ASN1

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0:
					_oid = new ObjectIdentifierAsn1Type();
					return _oid;
				case 1:
					// Index 1 holds the optional criticality BOOLEAN. Without it, the OCTET STRING
					// value arrives at index 1 instead.
					if (type == Asn1Type.Boolean)
					{
						_critical = new Asn1Boolean();
						return _critical;
					}
					_value = new Asn1OctetString();
					return _value;
				case 2:
					// A value already read at index 1 means index 2 is extra and is skipped by
					// returning null.
					if (_value != null)
						return null;
					_value = new Asn1OctetString();
					return _value;
				default:
					return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			// The BOOLEAN is written only when it was set or parsed, so a round trip keeps the
			// presence or absence seen on input.
			if (_critical != null)
				writer.N(_oid, _critical, _value);
			else
				writer.N(_oid, _value);
		}

		#endregion
	}
}
