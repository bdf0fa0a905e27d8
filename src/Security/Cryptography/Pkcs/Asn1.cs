/*
 * Three ASN.1 node types for key and signature data: DigestInfo pairs an algorithm identifier with
 * a digest, DssParamsBlob holds the DSA domain integers, and ObjectIdentifierAsn1Type converts
 * object identifiers between dotted strings and base-128 content bytes. The two sequence types
 * share one pattern. UH checks the outer tag, VH maps the element index in tagNumber to the node
 * that receives it, XH rejects input that ended too early, and YH writes the elements back in a
 * fixed order. The OID type instead overrides UH and XH of its primitive base.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	using System;
	using System.Collections;
	using System.Globalization;
	using System.IO;
	using System.Security.Cryptography;

	/// <summary>
	/// A sequence of an AlgorithmIdentifier followed by an octet string digest. After the
	/// parameterless constructor both fields stay null until parsing fills them, so DigestAlgorithm
	/// and Digest work only after parsing or after the two-argument constructor.
	/// </summary>
	internal class DigestInfo : IAsn1Node
	{
		#region // fields

		private AlgorithmIdentifier _digestAlgorithm;
		private Asn1OctetString _digest;

		#endregion
		#region // construction

		public DigestInfo()
		{
		}

		public DigestInfo(ObjectIdentifier digestAlgorithm, byte[] digest)
		{
			// The algorithm parameters are set to the DER encoding of an ASN.1 NULL rather than
			// left absent.
			this._digestAlgorithm = new AlgorithmIdentifier(digestAlgorithm, new Asn1Null().GetDerEncoding());
			this._digest = new Asn1OctetString(digest, false);
		}

		public ObjectIdentifier DigestAlgorithm
		{
			get
			{
				return this._digestAlgorithm.Oid;
			}
		}

		public byte[] Digest
		{
			get
			{
				return this._digest.Contents;
			}
		}
		#endregion
		#region // reading / writing

		void IAsn1Node.UH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			BerReader.V(Asn1Type.Sequence, tagClass, isConstructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			// Index 0 is the algorithm and index 1 the digest. A fresh node is created for each,
			// so a second parse replaces the earlier values, and any other index returns null.
			switch (tagNumber)
			{
				case 0:
					this._digestAlgorithm = new AlgorithmIdentifier();
					return this._digestAlgorithm;
				case 1:
					this._digest = new Asn1OctetString();
					return this._digest;
			}
			return null;
		}

		void IAsn1Node.WH(byte[] node, int offset, int size)
		{
		}

		void IAsn1Node.XH()
		{
			// Both elements are required, so a sequence holding only the algorithm fails here.
			if (this._digestAlgorithm == null)
				throw new CryptographicException("Digest algorithm not found in DigestInfo.");

			if (this._digest == null)
				throw new CryptographicException("Digest not found in DigestInfo.");
		}

		public void YH(DerWriter writer)
		{
			writer.N(new IAsn1Node[] { this._digestAlgorithm, this._digest });
		}
		#endregion
	}

	/// <summary>
	/// A sequence of the DSA domain integers in the element order P, Q, G, which differs from the
	/// order the fields are declared in.
	/// </summary>
	internal class DssParamsBlob : IAsn1Node
	{
		#region // fields

		private bool _sequenceParsed;

		private readonly Asn1Integer _valueP = new Asn1Integer(); // prime
		private readonly Asn1Integer _valueG = new Asn1Integer();
		private readonly Asn1Integer _valueQ = new Asn1Integer(); // subprime

		#endregion
		#region // construction

		internal DssParamsBlob()
		{
		}

		/// <summary>
		/// Stores the given node references as-is; DssPrivateKeyBlob passes its own fields here.
		/// </summary>
		internal DssParamsBlob(Asn1Integer valueP, Asn1Integer valueQ, Asn1Integer valueG)
		{
			this._valueP = valueP;
			this._valueQ = valueQ;
			this._valueG = valueG;
		}

		/// <summary>
		/// Only the domain parameters are filled; Y and X stay null in the default DSAParameters.
		/// </summary>
		public DSAParameters GetKey()
		{
			DSAParameters p = new DSAParameters();

			p.P = Asn1Integer.ToMinimalUnsigned(this._valueP.Contents);
			p.Q = Asn1Integer.ToMinimalUnsigned(this._valueQ.Contents);
			p.G = Asn1Integer.ToMinimalUnsigned(this._valueG.Contents);

			return p;
		}
		#endregion
		#region // reading & writing

		void IAsn1Node.UH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			BerReader.V(Asn1Type.Sequence, tagClass, isConstructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			switch (tagNumber)
			{
				case 0:
					return this._valueP;
				case 1:
					return this._valueQ;
				case 2:
					// Reaching G, the third element, marks the parameters complete; XH throws
					// otherwise.
					this._sequenceParsed = true;
					return this._valueG;
			}
			return null;
		}

		void IAsn1Node.WH(byte[] node, int offset, int size)
		{
		}

		void IAsn1Node.XH()
		{
			if (!this._sequenceParsed)
				throw new CryptographicException("Invalid DssParms.");
		}

		public void YH(DerWriter writer)
		{
			writer.N(new IAsn1Node[] { this._valueP, this._valueQ, this._valueG });
		}
		#endregion
	}

	/// <summary>
	/// An OID node whose content bytes and dotted value are kept in step. The constructors encode
	/// the string into the base contents, and XH decodes parsed contents back into the string.
	/// </summary>
	internal class ObjectIdentifierAsn1Type : Asn1PrimitiveNode
	{
		// ObjectIDs

		internal const string CommonNameOid = "2.5.4.3";
		internal const string Email1Oid = "1.2.840.113549.1.9.1";
		internal const string ContentTypeOid = "1.2.840.113549.1.9.3";
		internal const string MessageDigestOid = "1.2.840.113549.1.9.4";
		internal const string SigningTimeOid = "1.2.840.113549.1.9.5";
		internal const string EncryptionKeyPreferenceOid = "1.2.840.113549.1.9.16.2.11";
		internal const string SMimeCapabilities = "1.2.840.113549.1.9.15";
		internal const string MsEncryptionKeyPreference = "1.3.6.1.4.1.311.16.4";
		internal const string TripleDesCbc = "1.2.840.113549.3.7";
		internal const string DesCbc = "1.3.14.3.2.7";
		internal const string RC2Cbc = "1.2.840.113549.3.2";
		internal const string Aes128Cbc = "2.16.840.1.101.3.4.1.2";
		internal const string Aes192Cbc = "2.16.840.1.101.3.4.1.22";
		internal const string Aes256Cbc = "2.16.840.1.101.3.4.1.42";
		internal const string RsaEncryption = "1.2.840.113549.1.1.1";
		internal const string RsaMd2 = "1.2.840.113549.1.1.2";
		internal const string RsaMd4 = "1.2.840.113549.1.1.3";
		internal const string RsaMd5 = "1.2.840.113549.1.1.4";
		internal const string RsaSha1 = "1.2.840.113549.1.1.5";
		internal const string RsaSha256 = "1.2.840.113549.1.1.11";
		internal const string RsaSha384 = "1.2.840.113549.1.1.12";
		internal const string RsaSha512 = "1.2.840.113549.1.1.13";
		internal const string UnstructuredNameOid = "1.2.840.113549.1.9.2";
		internal const string DsaPublicKey = "1.2.840.10040.4.1";
		internal const string DsaSha1 = "1.2.840.10040.4.3";
		internal const string Md5Digest = "1.2.840.113549.2.5";
		internal const string Sha1Digest = "1.3.14.3.2.26";
		internal const string Sha256Digest = "2.16.840.1.101.3.4.2.1";
		internal const string Sha384Digest = "2.16.840.1.101.3.4.2.2";
		internal const string Sha512Digest = "2.16.840.1.101.3.4.2.3";
		// encrypted key info
		internal const string PbeWithMd5AndDesCbcOid = "1.2.840.113549.1.5.3";
		internal const string PbeWithMd5AndRc2CbcOid = "1.2.840.113549.1.5.6";
		internal const string PbeWithSha1AndDesCbcOid = "1.2.840.113549.1.5.10";
		internal const string PbeWithSha1AndRc2CbcOid = "1.2.840.113549.1.5.11";
		// cms
		internal const string CmsDataContentType = "1.2.840.113549.1.7.1";
		internal const string CmsSignedDataContentType = "1.2.840.113549.1.7.2";
		internal const string CmsEnvelopedDataContentType = "1.2.840.113549.1.7.3";

		private ObjectIdentifier _value;

		public ObjectIdentifierAsn1Type()
		{
		}

		public ObjectIdentifierAsn1Type(string oid)
			: this(new ObjectIdentifier(oid))
		{
		}

		public ObjectIdentifierAsn1Type(ObjectIdentifier oid)
			: base(Asn1Type.Oid, EncodeOid(oid))
		{
			this._value = new ObjectIdentifier(oid);
		}

		public ObjectIdentifier Oid
		{
			get
			{
				return this._value;
			}
		}

		/// <summary>
		/// Encodes the specified oid.
		/// </summary>
		private static byte[] EncodeOid(ObjectIdentifier oid)
		{
			// Null, missing or empty values are rejected before any encoding is tried.
			if (oid == null || oid.Value == null || oid.Value.Length == 0)
				throw new ArgumentException("Invalid OID.", "oid");

			// encode the OID

			return EncodeOid(oid.Value);
		}

		/// <summary>
		/// Encodes the specified oid.
		/// </summary>
		internal static byte[] EncodeOid(string oid)
		{
			string[] subIDs = oid.Split(new char[] { '.' });

			MemoryStream stream = new MemoryStream();

			try
			{
				int first = int.Parse(subIDs[0]);
				int second = int.Parse(subIDs[1]);

				// The first two arcs share one value: for "1.2.840", 1 * 40 + 2 = 42 is written as
				// 0x2A, and 840 then follows as 0x86 0x48.
				EncodeOidSubId(stream, (first * 40) + second);

				for (int i = 2; i < subIDs.Length; i++)
				{
					EncodeOidSubId(stream, int.Parse(subIDs[i]));
				}
			}
			catch (Exception)
			{
				// Any failure becomes the same CryptographicException, including a non-numeric
				// arc, fewer than two arcs (the subIDs[1] index fails) or an arc outside int
				// range.
				throw new CryptographicException("Invalid OID.");
			}

			return stream.ToArray();
		}

		public override void UH(Asn1Type tagClass, bool isConstructed, int tagNumber)
		{
			BerReader.V(Asn1Type.Oid, tagClass, isConstructed);
			base.UH(tagClass, isConstructed, tagNumber);
		}

		/// <summary>
		/// Should only be called on an Object Identifier.
		/// </summary>
		public override void XH()
		{
			base.XH();
			// Rebuilds the dotted string from the parsed contents, so Oid reflects the input
			// rather than a constructor argument.
			long[] subIDs = DecodeOid(this.Contents);
			this._value = new ObjectIdentifier(MakeOidString(subIDs));
		}

		/// <summary>
		/// Writes 7-bit groups, most significant first, with the high bit set on every byte except
		/// the last. A group is written only once value reaches 2^bit, so leading zero groups are
		/// skipped, while zero groups after a written one are still written.
		/// </summary>
		private static void EncodeOidSubId(Stream stream, long value)
		{
			for (int bit = 56; bit >= 7; bit -= 7)
			{
				if (value >= (((long)1) << bit))
				{
					// The byte cast drops the higher groups, leaving the 7 bits at this position
					// plus the continuation flag; for 840, (840 >> 7) | 0x80 gives 0x86.
					stream.WriteByte((byte)((value >> bit) | 0x80));
				}
			}
			stream.WriteByte((byte)(value & 0x7F));
		}

		public static ObjectIdentifierAsn1Type FromBytes(byte[] oid)
		{
			ObjectIdentifierAsn1Type id = new ObjectIdentifierAsn1Type();
			BerReader.T(id, oid, 0, oid.Length);
			return id;
		}

		/// <summary>
		/// Reads one arc, continuing while the high bit is set: 0x86 0x48 yields (6 &lt;&lt; 7) |
		/// 0x48 = 840. Running out of bytes throws, and so does a tenth byte, which would pass 63
		/// bits.
		/// </summary>
		private static long DecodeOidSubId(Stream data)
		{
			long ret = 0;
			int digits = 0;
			int ch;

			byte b;

			do
			{
				ch = data.ReadByte();

				if (ch < 0)
					throw new CryptographicException("OID subID is incomplete.");

				if ((digits += 7) > 63)
					throw new CryptographicException("OID subID is too long.");

				b = (byte)ch;

				ret <<= 7;
				ret |= (long)(b & 0x7F);
			} while ((b & 0x80) == 0x80);

			return ret;
		}
		private static long[] DecodeOid(byte[] data)
		{
			Stream stream = new MemoryStream(data);
			int length = data.Length;
			ArrayList ids = new ArrayList();

			// The first value packs two arcs: below 40 gives arc 0, below 80 gives arc 1, and
			// anything else gives arc 2 with the remainder. So 42 decodes to 1.2 and 100 to 2.20.
			// Empty contents throw here as incomplete.
			long first = DecodeOidSubId(stream);

			if (first < 40)
			{
				int zz = ids.Add(0L);
				int yy = ids.Add(first);
			}
			else if (first < 80)
			{
				int dummy1 = ids.Add(1L);
				int dummy2 = ids.Add(first - 40L);
			}
			else
			{
				int dummy1 = ids.Add(2L);
				int dummy2 = ids.Add(first - 80L);
			}

			// The remaining arcs are read until the stream ends; a last byte with its high bit set
			// throws as incomplete.
			while (stream.Position < length)
			{
				first = DecodeOidSubId(stream);
				int dummy = ids.Add(first);
			}

			return (long[])ids.ToArray(typeof(long));
		}

		private static string MakeOidString(long[] subIDs)
		{
			if (subIDs == null)
				return null;

			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			for (int i = 0; i < subIDs.Length; i++)
			{
				if (i > 0)
					sb.Append('.');

				// Invariant formatting keeps the digits independent of the current culture.
				sb.Append(subIDs[i].ToString(NumberFormatInfo.InvariantInfo));
			}

			return sb.ToString();
		}
	}
}
