/*
 * Either builds and signs a certificate or takes one apart from its encoded bytes, and holds the
 * same four parts in both cases. The building constructor fills a TbsCertificate, DER-encodes it
 * with GetData, signs those bytes and keeps both the bytes and the signature. For decoding, VH
 * hands out a fresh slot for each of the three outer elements by structureTag. XH then checks that
 * all three arrived, parses the TBS bytes into trusteeInfo, and rejects the data unless the outer
 * and inner algorithm identifiers encode identically. The accessors read trusteeInfo, so one of
 * those two paths must have run first.
 */
using System.IO;
using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	internal class CertificateStructure : IAsn1Node
	{
		/// <summary>
		/// XL and YH use these stored bytes, not a fresh GetData call, so the hash and the output
		/// cover exactly the bytes that were signed or received.
		/// </summary>
		private Asn1RawNode tbsCertificateBytes;
		private AlgorithmIdentifier signingAlgorithm;
		private Asn1BitString signatureBits;
		private TbsCertificate trusteeInfo;

		internal CertificateStructure(SigningIdentity signingIdentity, DistinguishedName issuer, byte[] signerSerialNumber, DistinguishedName such,
					PublicKeyInfo thisReference, CertificateExtensionCollection certificateExtensions,
					System.DateTime fromTime, System.DateTime toTime)
		{
			signingAlgorithm = signingIdentity.AlgorithmIdentifier;
			// The TBS part gets the same signingAlgorithm instance as the outer field, so a
			// structure built here passes the algorithm match that XH checks.
			this.trusteeInfo = new TbsCertificate(issuer, signerSerialNumber, such, thisReference, signingAlgorithm, new CertificateValidity(fromTime, toTime));

			foreach (CertificateExtension extension in certificateExtensions)
				this.trusteeInfo.Extensions.Add(extension);

			// The extensions must be copied in before this encoding, because only the bytes
			// encoded at this point are signed and stored.
			byte[] data = this.GetData();
			byte[] signature = signingIdentity.Sign(data);
			signature = CryptoHelper.EncodeSignature(signature, signingAlgorithm.FL());

			this.tbsCertificateBytes = new Asn1RawNode(data);
			this.signatureBits = new Asn1BitString(signature, 0);
		}

		public CertificateStructure(byte[] certificate)
		{
			BerReader.T(this, certificate);
		}

		/// <summary>Establishes TBSCertificates' DER encoding.</summary>
		internal byte[] GetData() {
			MemoryStream memoryStream = new MemoryStream ();
			DerWriter encoder = new DerWriter (memoryStream);
			encoder.J ();
			encoder.Q (trusteeInfo);
			encoder.L ();
			encoder.D ();
			return memoryStream.ToArray ();
		}

		public byte[] QL { get { return this.trusteeInfo.SerialNumber; } }
		public AlgorithmIdentifier RL { get { return signingAlgorithm; } }
		public DistinguishedName WK { get { return this.trusteeInfo.Issuer; } }
		public DistinguishedName SL { get { return this.trusteeInfo.Subject; } }
		public AlgorithmIdentifier TL { get { return this.trusteeInfo.PublicKey.KeyAlgorithm; } }
		public byte[] UL() { return this.trusteeInfo.PublicKey.GetPublicKey(); }
		public System.DateTime VL { get { return this.trusteeInfo.Validity.NotBefore; } }
		public System.DateTime WL { get { return this.trusteeInfo.Validity.NotAfter; } }
		public CertificateExtensionCollection AL { get { return this.trusteeInfo.Extensions; } }

		/// <summary> Computes TBSCertificate hash with respect to its signature algorithm. </summary>
		public byte[] XL()
		{
			// GL yields null when no hashing algorithm is available for this identifier; the
			// exception then reports the identifier's OID.
			HashingAlgorithm hashAlgorithm = this.signingAlgorithm.GL();
			if (hashAlgorithm == null)
				throw new CertificateException(string.Format("Unsupported hash algorithm ({0}).", this.signingAlgorithm.Oid.Value));
			return hashAlgorithm.ComputeHash(this.tbsCertificateBytes.Value);
		}

		public byte[] VK { get { return this.signatureBits.Contents; } }

		#region ASN.1

		void IAsn1Node.UH(Asn1Type type, bool isImplicit, int structureTag)
		{
			BerReader.V(Asn1Type.Sequence, type, isImplicit);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int structureTag)
		{
			// Tags 0, 1 and 2 each get a new node that replaces any earlier one, and the TBS part
			// is kept raw for later parsing; any other tag gets null.
			switch (structureTag)
			{
				case 0:
					this.tbsCertificateBytes = new Asn1RawNode();
					return this.tbsCertificateBytes;
				case 1:
					this.signingAlgorithm = new AlgorithmIdentifier();
					return this.signingAlgorithm;
				case 2:
					this.signatureBits = new Asn1BitString();
					return this.signatureBits;
				default:
					return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int index, int count)
		{
		}

		void IAsn1Node.XH()
		{
			// All three outer elements must have been decoded before the TBS bytes can be parsed
			// and compared.
			if (this.tbsCertificateBytes == null)
				throw new System.Security.Cryptography.CryptographicException("TBSCertificate not found in certificate.");
			if (this.signingAlgorithm == null)
				throw new System.Security.Cryptography.CryptographicException("Signature algorithm not found in certificate.");
			if (this.signatureBits == null)
				throw new System.Security.Cryptography.CryptographicException("Signature not found in certificate.");

			// The TBS bytes are parsed only after the outer structure is complete, into a new
			// TbsCertificate that replaces any earlier one.
			this.trusteeInfo = new TbsCertificate();
			BerReader.T(this.trusteeInfo, this.tbsCertificateBytes.Value);

			// Both identifiers are DER-encoded and compared byte for byte, so the OID and any
			// parameters must both match, or decoding fails.
			byte[] outerIdentifier = DerWriter.W(this.signingAlgorithm);
			byte[] innerIdentifier = DerWriter.W(this.trusteeInfo.SignatureAlgorithm);
			if (!Asn1Integer.AreEqual(outerIdentifier, innerIdentifier))
				throw new System.Security.Cryptography.CryptographicException("Signature algorithms do not match.");
		}

		void IAsn1Node.YH(DerWriter encoder)
		{
			encoder.N(this.tbsCertificateBytes, this.signingAlgorithm, this.signatureBits);
		}

		#endregion
	}
}
