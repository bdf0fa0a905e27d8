/*
 * Models the signed body of a certificate and its validity period as ASN.1 nodes that are read
 * from BER and written as DER. During decoding the reader calls UH to check that the element is a
 * sequence, then calls VH for each child to get the node that child fills, then calls XH to check
 * that the required parts arrived. VH stores each new node in a field, so the getters and XH read
 * whatever decoding produced. YH writes the same fields back in sequence order, leaving out the
 * optional parts that are absent.
 */
using System;
using System.Collections;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents the signed part of a certificate.
	/// </summary>
	internal class TbsCertificate : IAsn1Node
	{
		/// <summary>
		/// These public fields are set either by the six-argument constructor or by VH during
		/// decoding; after the parameterless constructor they stay null until a decode fills them.
		/// </summary>
		public Asn1Integer VersionCoder;
		public Asn1Integer SerialNumberCoder;
		public AlgorithmIdentifier SignatureAlgorithmIdentifier;
		public DistinguishedNameNode IssuerCoder;
		public CertificateValidity ValidityInfo;
		public DistinguishedNameNode SubjectCoder;
		public PublicKeyInfo SubjectPublicKey;
		/// <summary>
		/// Created up front so that Extensions is never null and YH can test Count; decoding fills
		/// this same instance through the explicit tag 3 wrapper rather than replacing it.
		/// </summary>
		private CertificateExtensionCollection extensions = new CertificateExtensionCollection();

		/// <summary>
		/// Inits.
		/// </summary>
		internal TbsCertificate(DistinguishedName issuer, byte[] serialNumber, DistinguishedName subject, PublicKeyInfo publicKey, AlgorithmIdentifier signatureAlgorithm, CertificateValidity validity)
		{
			// The version field holds 2, the X.509 encoding of version 3, so the certificate may
			// carry extensions.
			this.VersionCoder = new Asn1Integer(2);
			this.SerialNumberCoder = new Asn1Integer(serialNumber);
			this.SignatureAlgorithmIdentifier = signatureAlgorithm;
			this.IssuerCoder = new DistinguishedNameNode(issuer);
			this.ValidityInfo = validity;
			this.SubjectCoder = new DistinguishedNameNode(subject);
			this.SubjectPublicKey = publicKey;
		}

		/// <summary>
		/// Inits.
		/// </summary>
		internal TbsCertificate()
		{
		}

		/// <summary>
		/// Serial number
		/// </summary>
		public byte[] SerialNumber
		{
			get
			{
				return this.SerialNumberCoder.Contents;
			}
		}

		/// <summary>
		/// Signature algorithm
		/// </summary>
		public AlgorithmIdentifier SignatureAlgorithm
		{
			get
			{
				return this.SignatureAlgorithmIdentifier;
			}
		}

		/// <summary>
		/// Issuer
		/// </summary>
		public DistinguishedName Issuer
		{
			get
			{
				return this.IssuerCoder.L;
			}
		}

		/// <summary>
		/// Subject
		/// </summary>
		public DistinguishedName Subject
		{
			get
			{
				return this.SubjectCoder.L;
			}
		}

		/// <summary>
		/// Subject public key and algorithm
		/// </summary>
		public PublicKeyInfo PublicKey
		{
			get
			{
				return this.SubjectPublicKey;
			}
		}

		/// <summary>
		/// Validity period
		/// </summary>
		public CertificateValidity Validity
		{
			get
			{
				return this.ValidityInfo;
			}
		}

		/// <summary>
		/// Certificate extensions
		/// </summary>
		public CertificateExtensionCollection Extensions
		{
			get
			{
				return this.extensions;
			}
		}


		#region IAsn1Node Members

		void IAsn1Node.UH(Asn1Type asn1Type, bool raw, int tag)
		{
			BerReader.V(Asn1Type.Sequence, asn1Type, raw);
		}


		/// <summary>
		/// Each case creates a fresh node, stores it in its field and hands it to the reader to
		/// fill; any key not listed returns null.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type asn1Type, bool raw, int tag)
		{
			switch (tag)
			{
				//version
				case 65536:
					// The version arrives wrapped in explicit tag 0; when it is absent
					// VersionCoder stays null and YH later leaves it out.
					this.VersionCoder = new Asn1Integer();
					return new ExplicitTaggedNode(this.VersionCoder, 0);
				//serial number
				case 0:
					this.SerialNumberCoder = new Asn1Integer();
					return this.SerialNumberCoder;
				//signature algorithm
				case 1:
					this.SignatureAlgorithmIdentifier = new AlgorithmIdentifier();
					return this.SignatureAlgorithmIdentifier;
				//issuer
				case 2:
					this.IssuerCoder = new DistinguishedNameNode();
					return this.IssuerCoder;
				//validity
				case 3:
					this.ValidityInfo = new CertificateValidity();
					return this.ValidityInfo;
				//subject
				case 4:
					this.SubjectCoder = new DistinguishedNameNode();
					return this.SubjectCoder;
				//subject public key info
				case 5:
					this.SubjectPublicKey = new PublicKeyInfo();
					return this.SubjectPublicKey;
				//extensions
				case 65539:
					// Wraps the existing collection instead of a new one, so the decoded
					// extensions become visible through Extensions.
					return new ExplicitTaggedNode(this.extensions, 3);
			}
			return null;
		}


		void IAsn1Node.WH(byte[] buffer, int offset, int length)
		{
		}


		/// <summary>
		/// Only the six untagged parts are required; a missing version or missing extensions is
		/// accepted.
		/// </summary>
		void IAsn1Node.XH()
		{
			if (this.SerialNumberCoder == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Serial number not found in certificate.");
			}

			if (this.SignatureAlgorithmIdentifier == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Signature not found in certificate.");
			}

			if (this.IssuerCoder == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Issuer algorithm not found in certificate.");
			}

			if (this.ValidityInfo == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Validity not found in certificate.");
			}

			if (this.SubjectCoder == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Subject not found in certificate.");
			}

			if (this.SubjectPublicKey == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Public key info not found in certificate.");
			}
		}


		void IAsn1Node.YH(DerWriter coder)
		{
			// The element count varies, so a list is built: a decoded certificate with no version
			// and no extensions gives 6 items, while one from the six-argument constructor with
			// one extension added gives 8.
			ArrayList items = new ArrayList();

			//version is optional
			if (this.VersionCoder != null)
			{
				items.Add(new ExplicitTaggedNode(this.VersionCoder, 0));
			}

			items.Add(this.SerialNumberCoder);
			items.Add(this.SignatureAlgorithmIdentifier);
			items.Add(this.IssuerCoder);
			items.Add(this.ValidityInfo);
			items.Add(this.SubjectCoder);
			items.Add(this.SubjectPublicKey);

			//extensions are written only when present
			if (this.extensions.Count > 0)
			{
				items.Add(new ExplicitTaggedNode(this.extensions, 3));
			}

			// The items go in the order that VH reads them, so a decode followed by an encode
			// keeps the same layout.
			coder.O(Asn1Type.Sequence, items);
		}
		#endregion
	}


	/// <summary>
	/// Represents the validity period of a certificate.
	/// </summary>
	internal class CertificateValidity : IAsn1Node
	{
		/// <summary>
		/// Both stay null after the parameterless constructor until VH fills them, and XH rejects a
		/// validity that lacks either one.
		/// </summary>
		private Asn1Time notBefore;
		private Asn1Time notAfter;

		/// <summary>
		/// Inits.
		/// </summary>
		internal CertificateValidity()
		{
		}

		/// <summary>
		/// Inits with the effective and expiration dates.
		/// </summary>
		internal CertificateValidity(DateTime effectiveDate, DateTime expirationDate)
		{
			// The dates are converted to Asn1Time when the object is built; the getters convert
			// them back with ToDateTime.
			this.notBefore = new Asn1Time(effectiveDate);
			this.notAfter = new Asn1Time(expirationDate);
		}

		/// <summary>
		/// Effective date
		/// </summary>
		public DateTime NotBefore
		{
			get
			{
				return this.notBefore.ToDateTime();
			}
		}

		/// <summary>
		/// Expiration date
		/// </summary>
		public DateTime NotAfter
		{
			get
			{
				return this.notAfter.ToDateTime();
			}
		}


		#region IAsn1Node Members

		void IAsn1Node.UH(Asn1Type asn1Type, bool raw, int tag)
		{
			BerReader.V(Asn1Type.Sequence, asn1Type, raw);
		}


		IAsn1Node IAsn1Node.VH(Asn1Type asn1Type, bool raw, int tag)
		{
			switch (tag)
			{
				//effective date
				case 0:
					this.notBefore = new Asn1Time();
					return this.notBefore;
				//expiration date
				case 1:
					this.notAfter = new Asn1Time();
					return this.notAfter;
			}
			return null;
		}


		void IAsn1Node.WH(byte[] buffer, int offset, int length)
		{
		}


		void IAsn1Node.XH()
		{
			if (this.notBefore == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Effective date not found in certificate.");
			}

			if (this.notAfter == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Expiration date not found in certificate.");
			}
		}


		void IAsn1Node.YH(DerWriter coder)
		{
			// The effective date is written before the expiration date, matching VH cases 0 and 1.
			coder.N(new IAsn1Node[] { this.notBefore, this.notAfter });
		}
		#endregion
	}
}
