/*
 * Writes certificates and CRLs as tagged sets, and locates the certificate chain that matches a
 * SubjectIdentifier given either as issuer plus serial number or as a subject key identifier.
 * RevocationInfoChoices keeps two collections, returns them wrapped in implicit-tag nodes when
 * decoding, and writes only the non-empty ones. CertificateFinder exposes two store-based finders
 * and a factory. The store finder searches an optional extra store and then, unless strict, the
 * My, TrustedPeople and AddressBook system stores. The chain finder checks caller-supplied chains
 * first and falls back to the default store finder.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	using System;
	using System.Collections;
	using Rebex;
	using Rebex.Security.Certificates;

	/// <summary>
	/// Revocation info choices.
	/// </summary>
	/// <code>
	/// RevocationInfoChoices ::= SET OF RevocationInfoChoice
	///
	/// RevocationInfoChoice ::= CHOICE {
	///   crl CertificateList,
	///   other [1] IMPLICIT OtherRevocationInfoFormat
	/// }
	///
	/// CertificateList ::= SEQUENCE  {
	///   tbsCertList       TBSCertList,
	///   signatureAlgorithm AlgorithmIdentifier,
	///   signatureValue    BIT STRING  
	/// }
	///
	/// OtherRevocationInfoFormat ::= SEQUENCE {
	///   otherRevInfoFormat OBJECT IDENTIFIER,
	///   otherRevInfo ANY DEFINED BY otherRevInfoFormat}
	/// </code>
	internal class RevocationInfoChoices : IAsn1Node
	{
		private CertificateCollection certificateCollection = new CertificateCollection();
		private CertificateRevocationListCollection crlCollection = new CertificateRevocationListCollection();
		
		public RevocationInfoChoices()
		{
		}
		
		public CertificateCollection Certificates
		{
			get { return certificateCollection; }
		}
		
		public CertificateRevocationListCollection Crl
		{
			get { return crlCollection; }
		}
		
		/// <summary>
		/// True only when neither collection holds an item; a null CRL collection counts as empty.
		/// </summary>
		public bool Empty
		{
			get
			{
				if (certificateCollection.Count > 0) return false;
				if ((crlCollection != null) && (crlCollection.Count > 0)) return false;
				return true;
			}
		}
		
		void IAsn1Node.UH(Asn1Type type, bool isImplicit, int tag)
		{
			BerReader.V(Asn1Type.Sequence, type, isImplicit);
		}
		
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int tag)
		{
			switch (tag)
			{
				// The tag value 0x10000 yields the certificate collection wrapped with implicit
				// tag 0 as a Set, and 0x10001 yields the CRL collection with tag 1; other tags get
				// null.
				case 0x10000: return new ImplicitTaggedNode(certificateCollection, 0, Asn1Type.Set);
				case 0x10001: return new ImplicitTaggedNode(crlCollection, 1, Asn1Type.Set);
				default: return null;
			}
		}
		
		void IAsn1Node.WH(byte[] value, int start, int end)
		{
		}
		
		void IAsn1Node.XH()
		{
		}
		
		void IAsn1Node.YH(DerWriter writer)
		{
			// Empty collections are left out entirely, so with both empty the list handed to the
			// writer has no items.
			ArrayList list = new ArrayList();
			
			if (certificateCollection != null)
				if (certificateCollection.Count > 0) list.Add(new ImplicitTaggedNode(certificateCollection, 0, Asn1Type.Set));
			
			if (crlCollection != null)
				if (crlCollection.Count > 0) list.Add(new ImplicitTaggedNode(crlCollection, 1, Asn1Type.Set));
			
			writer.O(Asn1Type.Sequence, list);
		}
	}



	/// <summary>
	/// Finds a certificate on a current computer.
	/// </summary>
	public abstract class CertificateFinder
	{
		/// <summary>
		/// The private constructor prevents instances and outside subclasses, so the class serves
		/// only its static members.
		/// </summary>
		private CertificateFinder()
		{
		}

		/// <summary>
		/// Gets default finder that searches a current user/machine
		/// certificate store to find certificates.
		/// </summary>
		public static readonly ICertificateFinder Default = new CertificateStoreFinder(false);



		/// <summary>
		/// The strict finder searches only the store passed as additional and returns null when
		/// nothing is found there, never touching the system stores.
		/// </summary>
		internal static readonly ICertificateFinder StrictCertificateFinder = new CertificateStoreFinder(true);



		/// <summary>
		/// Searches certificate path for a certificate identified by specified value.
		/// If the certificate is not found there, the current Windows certificate store is searched.
		/// </summary>
		public static ICertificateFinder CreateFinder(params CertificateChain[] certificates)
		{
			return new CertificateStoreFinder2(certificates);
		}

		private class CertificateStoreFinder2 : ICertificateFinder
		{
			private readonly CertificateChain[] _chains;

			public CertificateStoreFinder2(CertificateChain[] chains)
			{
				_chains = chains;
			}

			/// <summary>
			/// Walks every certificate of every chain and returns the whole chain containing the
			/// first match, not just the matching certificate; for example, a match on the second
			/// certificate of the first chain returns that first chain.
			/// </summary>
			public CertificateChain Find(SubjectIdentifier subjectIdentifier, CertificateStore additional)
			{
				if (_chains != null)
				{
					for (int k = 0; k < _chains.Length; k++)
					{
						for (int i = 0; i < _chains[k].Count; i++)
						{
							switch (subjectIdentifier.Type)
							{
								case SubjectIdentifierType.IssuerAndSerialNumber:
									// Issuer names are compared by their string forms, then serial
									// numbers are compared via Asn1Integer.AreEqual.
									if (subjectIdentifier.Issuer.ToString() == _chains[k][i].GetIssuer().ToString())
									{
										if (Asn1Integer.AreEqual(subjectIdentifier.SerialNumber, _chains[k][i].GetSerialNumber()))
											return _chains[k];
									}
									break;

								case SubjectIdentifierType.SubjectKeyIdentifier:
									byte[] extension = _chains[k][i].GetSubjectKeyIdentifier();
									byte[] subjectIdentifierData = subjectIdentifier.SubjectKeyIdentifier;

									if (Asn1Integer.AreEqual(subjectIdentifierData, extension))
										return _chains[k];

									// When the certificate has no subject key identifier
									// extension, two SHA-1 values are tried instead: one over
									// GetPublicKey() and one over the encoded PublicKeyInfo built
									// from the RSA parameters.
									if (extension == null)
									{
										HashingAlgorithm hash = new HashingAlgorithm(HashingAlgorithmId.SHA1);
										extension = hash.ComputeHash(_chains[k][i].GetPublicKey());
										if (Asn1Integer.AreEqual(subjectIdentifierData, extension))
											return _chains[k];

										System.Security.Cryptography.RSAParameters rsaParameters = _chains[k][i].GetRSAParameters(false, true);
										PublicKeyInfo info = new PublicKeyInfo(rsaParameters);
										extension = hash.ComputeHash(info.Encode());
										if (Asn1Integer.AreEqual(subjectIdentifierData, extension))
											return _chains[k];
									}
									break;
							}
						}
					}
				}

				// Reached when no chain matched, when no chains were given, or when the identifier
				// type is neither of the cases handled above.
				return CertificateFinder.Default.Find(subjectIdentifier, additional);
			}
		}

		private class CertificateStoreFinder : ICertificateFinder
		{
			private readonly bool _strict;

			public CertificateStoreFinder(bool strict)
			{
				_strict = strict;
			}

			public CertificateChain Find(SubjectIdentifier subjectIdentifier, CertificateStore additional)
			{
				CertificateChain result;

				if (additional != null)
				{
					// The extra store is searched first and is also used when building the chain.
					result = FindInStore(additional, subjectIdentifier, additional);
					if (result != null)
						return result;
				}

				if (_strict)
					return null;

				// System stores are tried in this order and the first match wins; missing stores
				// are skipped, and each opened store is disposed after its search.
				CertificateStoreName[] searchNames = new[]
				{
					CertificateStoreName.My,
					CertificateStoreName.TrustedPeople,
					CertificateStoreName.AddressBook,
				};
				foreach (CertificateStoreName storeName in searchNames)
				{
					if (!CertificateStore.Exists(storeName)) continue;

					CertificateStore store = new CertificateStore(storeName);
					result = FindInStore(store, subjectIdentifier, additional);
					store.Dispose();
					if (result != null)
						return result;
				}

				return null;
			}

			private static CertificateChain FindInStore(CertificateStore store, SubjectIdentifier subjectIdentifier, CertificateStore additional)
			{
				DistinguishedName issuer = subjectIdentifier.Issuer;
				byte[] serialNum = subjectIdentifier.SerialNumber;
				byte[] ski = subjectIdentifier.SubjectKeyIdentifier;

				Certificate[] certificates;

				if (subjectIdentifier.Type == SubjectIdentifierType.IssuerAndSerialNumber)
				{
					certificates = store.FindCertificates(issuer, serialNum, CertificateFindOptions.None);
				}
				else
				{
					certificates = store.FindCertificates(CertificateFindType.SubjectKeyIdentifier, ski, CertificateFindOptions.None);
				}

				// Only the first matching certificate is used, and its chain is built with the
				// help of the additional store; any type other than IssuerAndSerialNumber is
				// looked up by subject key identifier.
				if (certificates.Length == 0) return null;

				CertificateChain chain = CertificateChain.FindChain(certificates[0], additional);
				return chain;
			}
		}
	}
}
