using System;
using System.Collections;
using Rebex;
using Rebex.Security;
using Rebex.Security.Certificates;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	internal class TBSCertList : IAsn1Node
	{ // TBSCertList
		// TBSCertList  ::=  SEQUENCE  {
		//     version                 Version OPTIONAL,
		//                                  -- if present, shall be v2
		//     signature               AlgorithmIdentifier, // CertificateAlgorithm
		//     issuer                  Name,
		//     thisUpdate              Time,
		//     nextUpdate              Time OPTIONAL,
		//     revokedCertificates     SEQUENCE OF SEQUENCE  {
		//         userCertificate         CertificateSerialNumber,
		//         revocationDate          Time,
		//         crlEntryExtensions      Extensions OPTIONAL
		//                                  -- if present, shall be v2
		//     }  OPTIONAL,
		//     crlExtensions           &[0] Extensions OPTIONAL,  -- if present, shall be v2
		// }
		private Asn1Integer mVersion;
		private AlgorithmIdentifier mSignatureAlgorithm;
		private DistinguishedNameNode mIssuer;
		private Asn1Time mThisUpdate;
		private Asn1Time mNextUpdate;
		private RevokedCertificateCollection mRevokedCertificates = new RevokedCertificateCollection();
		private CertificateExtensionCollection mCrlExtensions = new CertificateExtensionCollection();

		private int mElementNumCorrection = 0;
		
		internal TBSCertList(Rebex.Security.Certificates.Certificate issuer,
			AlgorithmIdentifier signatureAlgorithm, DateTime thisUpdate, DateTime nextUpdate)
		{ // TBSCertList
			// Integer 1 is the encoded form of v2, the version the schema requires when the
			// optional v2 parts are present.
			mVersion = new Asn1Integer(1);
			mSignatureAlgorithm = signatureAlgorithm;
			// The list's issuer is the subject name of the issuing certificate.
			mIssuer = new DistinguishedNameNode(issuer.GetSubject());
			mThisUpdate = new Asn1Time(thisUpdate);
			mNextUpdate = new Asn1Time(nextUpdate);
		} // TBSCertList

		internal TBSCertList()
		{ // TBSCertList
			//blank
		} // TBSCertList


		// helpers

		// AlgorithmIdentifier Algorithm
		public AlgorithmIdentifier Algorithm
		{// Algorithm
			get { return mSignatureAlgorithm; }
		}// Algorithm

		// DistinguishedName Issuer
		public Rebex.Security.Certificates.DistinguishedName Issuer
		{ // Issuer
			get { return mIssuer.L; }
		} // Issuer

		// DateTime ThisUpdate
		public DateTime ThisUpdate
		{ // ThisUpdate
			get { return mThisUpdate.ToDateTime(); }
		} // ThisUpdate

		// DateTime NextUpdate
		public DateTime NextUpdate
		{ // NextUpdate
			get
			{
				// nextUpdate is optional. When it is absent, the value falls back to one day after
				// thisUpdate, so 10:00 on the 1st gives 10:00 on the 2nd.
				if (mNextUpdate == null)
					return mThisUpdate.ToDateTime().AddDays(1);
				else
					return mNextUpdate.ToDateTime();
			}
		} // NextUpdate
		// RevokedCertificateCollection
		public RevokedCertificateCollection RevokedCertificates
		{ // RevokedCertificates
			get { return mRevokedCertificates; }
		} // RevokedCertificates

		// CertificateExtensionCollection CrlExtensions
		public CertificateExtensionCollection CrlExtensions
		{// CrlExtensions
			get { return mCrlExtensions; }
		}// CrlExtensions

		// parsing functions
		void IAsn1Node.UH(Asn1Type type, bool isExplicit, int index)
		{ // IAsn1Node.UH
			BerReader.V(Asn1Type.Sequence, type, isExplicit);
			// The shift is reset so that each parse of the sequence starts from zero.
			mElementNumCorrection = 0;
		} // IAsn1Node.UH


		IAsn1Node IAsn1Node.VH(Asn1Type wantedType, bool isExplicit, int index)
		{ // IAsn1Node.VH
			switch (index)
			{ // switch
				// This is matched against the raw index before the correction is subtracted, so
				// optional elements never shift it.
				case mCrlExtensionsIndex:
					return new ExplicitTaggedNode(mCrlExtensions, 0);
			}// switch

			// Optional elements shift the raw index, so the correction maps it back to the schema
			// position. With both version and nextUpdate present, raw 1 is the signature (1-1=0)
			// and raw 4 is nextUpdate (4-1=3). The correction then becomes 2, so the revoked list
			// at raw 5 also maps to 3.
			switch (index - mElementNumCorrection)
			{ // switch
				// Version and signature share position 0 because both constants are 0. An Integer
				// at raw 0 is taken as the version, and anything else at 0 as the signature
				// algorithm.
				case mVersionIndex:
					if (mElementNumCorrection == 0 && wantedType == Asn1Type.Integer)
					{ // if mVersion
						mVersion = new Asn1Integer();
						// From here on every later raw index is one higher than its schema
						// position.
						mElementNumCorrection = 1;//explicit [0] for version number
						return mVersion;
					}// if mVersion
					// else continue for mSignatureIdentifierIndex
					mSignatureAlgorithm = new AlgorithmIdentifier();
					return mSignatureAlgorithm;

				case mIssuerIndex:
					mIssuer = new DistinguishedNameNode();
					return mIssuer;

				case mThisUpdateIndex:
					mThisUpdate = new Asn1Time();
					return mThisUpdate;

				// Both nextUpdate and the revoked list land on position 3. A Time claims it once
				// and raises the correction, so the following Sequence maps to 3 as well. The null
				// check stops a second Time from being accepted here.
				case mNextUpdateIndex:
					if ((wantedType == Asn1Type.UtcTime ||
						wantedType == Asn1Type.GeneralizedTime) && mNextUpdate == null)
					{ // if Time
						mNextUpdate = new Asn1Time();
						mElementNumCorrection++;
						return mNextUpdate;
					}// if Time
					if (wantedType == Asn1Type.Sequence)
					{ // if RevokedCertificateCollection
						mRevokedCertificates = new RevokedCertificateCollection();
						return mRevokedCertificates;
					}// if RevokedCertificateCollection
					return null;

				default:
					return null;
			} // switch
		} // IAsn1Node.VH


		void IAsn1Node.WH(byte[] buffer, int contentStart, int wholeLength)
		{ // IAsn1Node.WH
			// through subelements
		} // IAsn1Node.WH

		void IAsn1Node.XH()
		{ // IAsn1Node.XH
			// Only signature, issuer and thisUpdate are required. nextUpdate, revoked entries and
			// extensions may be absent.
			if (mSignatureAlgorithm == null)
				throw new System.Security.Cryptography.CryptographicException(
					"Signature not found in certificate.");

			if (mIssuer == null)
				throw new System.Security.Cryptography.CryptographicException(
					"Issuer algorithm not found in certificate.");

			if (mThisUpdate == null)
				throw new System.Security.Cryptography.CryptographicException(
					"Update time not found in certificate.");
		} // IAsn1Node.XH

		void IAsn1Node.YH(DerWriter content)
		{// IAsn1Node.YH
			// Elements are added in schema order, and absent optional ones are skipped.
			ArrayList elementSet = new ArrayList();

			if (mVersion != null)
				elementSet.Add(mVersion);

			elementSet.Add(mSignatureAlgorithm);
			elementSet.Add(mIssuer);
			elementSet.Add(mThisUpdate);

			if (mNextUpdate != null)
				elementSet.Add(mNextUpdate);

			// An empty revoked list is left out of the encoding rather than written as an empty
			// sequence, and the same holds for the extensions below.
			if (mRevokedCertificates.Count > 0)
				elementSet.Add(mRevokedCertificates);

			if (mCrlExtensions.Count > 0)
				elementSet.Add(new ExplicitTaggedNode(mCrlExtensions, 0));

			content.O(Asn1Type.Sequence, elementSet);
		}// IAsn1Node.YH

		#region Sub elements
		#region Element indexes
		private const int mVersionIndex = 0,
			mSignatureIdentifierIndex = 0,
			mIssuerIndex = 1,
			mThisUpdateIndex = 2,
			mNextUpdateIndex = 3,
			mCrlExtensionsIndex = 0x10000;
		#endregion//Element indexes
		#endregion//Sub elements
	} // TBSCertList

	//
	// RevokedCertificateCollection
	//

	/// <summary>
	///   Represents a collection of revoked X.509 certificates.
	/// </summary>
	public class RevokedCertificateCollection : CryptographicCollection, IAsn1Node
	{ // RevokedCertificateCollection

		/// <summary>
		///   Initializes a new instance of the RevokedCertificateCollection class.
		/// </summary>
		public RevokedCertificateCollection()
			: base(Asn1Type.Sequence)
		{ // RevokedCertificateCollection
		} // RevokedCertificateCollection

		IAsn1Node IAsn1Node.VH(Asn1Type wantedType, bool isExplicit, int index)
		{ // IAsn1Node.VH
			// Every opened element becomes a RevokedCertificate and joins the collection before
			// its content is parsed.
			IAsn1Node tmp = new RevokedCertificate();
			MK(tmp);
			return tmp;
		} // IAsn1Node.VH

		/// <summary>
		///   Adds a revoked certificate to the RevokedCertificateCollection.
		/// </summary>
		/// <param name="certificate">
		///   Revoked certificate to be added to the RevokedCertificateCollection.
		/// </param>
		/// <exception cref="T:System.ArgumentNullException">
		///   The certificate is a null reference (Nothing in Visual Basic).
		/// </exception>
		public void Add(RevokedCertificate certificate)
		{ // Add
			// The public Add refuses null, while the parsing path adds through MK
			// directly.
			if (certificate == null)
				throw new ArgumentNullException("certificate");

			MK(certificate);
		} // Add

		/// <summary>
		///   Removes the specified revoked certificate from the RevokedCertificateCollection.
		/// </summary>
		/// <param name="certificate">
		///   Revoked certificate to be removed.
		/// </param>
		/// <exception cref="T:System.ArgumentNullException">
		///   The certificate is a null reference (Nothing in Visual Basic).
		/// </exception>
		public void Remove(RevokedCertificate certificate)
		{ // Remove
			if (certificate == null)
				throw new ArgumentNullException("certificate");

			NK(certificate);
		} // Remove

		/// <summary>
		///   Removes all revoked certificates from the RevokedCertificateCollection.
		/// </summary>
		public void Clear()
		{ // Clear
			QK();
		} // Clear

		/// <summary>
		///   Gets the revoked certificate at the specified index.
		/// </summary>
		public RevokedCertificate this[int index]
		{ // []
			get
			{ // get
				RevokedCertificate tmp = (RevokedCertificate)(Object)base[index];
				return tmp;
			} // get
		} // []


		/// <summary>
		///   Copies all the revoked certificates into a RevokedCertificate array.
		/// </summary>
		public void CopyTo(RevokedCertificate[] array, int index)
		{ // CopyTo
			base.CopyTo(array, index);
		} // CopyTo

	} // RevokedCertificateCollection

	//
	// CertificateRevocationListCollection
	//

	/// <summary>
	///   Represents a collection of CertificateRevocationList, i.e. X.509 CRL's.
	/// </summary>
	public class CertificateRevocationListCollection : CryptographicCollection, IAsn1Node
	{ // CertificateRevocationListCollection

		internal CertificateRevocationListCollection()
			: base(Asn1Type.Set)
		{ // CertificateRevocationListCollection
		} // CertificateRevocationListCollection

		IAsn1Node IAsn1Node.VH(Asn1Type wantedType, bool isExplicit, int index)
		{ // IAsn1Node.VH
			// Every opened element becomes a CertificateRevocationList and joins the collection
			// before its content is parsed.
			IAsn1Node cert = new CertificateRevocationList();
			MK(cert);
			return cert;
		} // IAsn1Node.VH

		/// <summary>
		///   Gets the X.509 CertificateRevocationList at the specified index within the
		///   collection.
		/// </summary>
		public CertificateRevocationList this[int index]
		{ // []
			get
			{ // get
				return (CertificateRevocationList)(Object)base[index];
			} // get
		} // []

		// helpers

		internal CertificateRevocationListCollection CopyCollection()
		{ // CopyCollection
			CertificateRevocationListCollection col = new CertificateRevocationListCollection();
			for (int i = 0; i < Count; i++)
			{ // for
				CertificateRevocationList crl = this[i];
				col.MK(crl);
			} // for

			return col;
		} // CopyCollection


		// validating function
		void IAsn1Node.XH()
		{ // IAsn1Node.XH
			// Each parsed list is validated in turn, and an exception from one stops the loop.
			for (int i = 0; i < Count; i++)
			{ // for
				CertificateRevocationList crl = this[i];
				crl.ValidateParsedContentInternal();
			} // for
		} // IAsn1Node.XH
	} // CertificateRevocationListCollection

} // Rebex.Security.Cryptography.Pkcs
