using System;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Provides operations on Public Key and Challenge.
	/// </summary>
	public class SignedPublicKeyAndChallenge : IAsn1Node
	{
		private Asn1RawNode publicKeyAndChallenge;
		private AlgorithmIdentifier signatureAlgorithm;
		private Asn1BitString signature;

		//here stored decoded PublicKeyAndChallenge structure
		private PublicKeyAndChallenge publicKeyAndChallengeObject;

		/// <summary>
		/// Inits the SPK
		/// </summary>
		/// <param name="request">The SPK.</param>
		public SignedPublicKeyAndChallenge(byte[] request)
		{
			// Decoding drives the receiver methods below; a missing part makes XH throw
			// CryptographicException, so a missing part fails construction.
			BerReader.T(this, request);
		}


		/// <summary>
		/// Validates the signature and challange value
		/// </summary>
		public bool Validate(String challenge)
		{
			//check algorithm identifier
			SignatureHashAlgorithm alg = signatureAlgorithm.EL();

			// The signature algorithm is mapped back to its plain hash algorithm so the digest can
			// be recomputed over the signed bytes.
			AlgorithmIdentifier nonSigAlg = AlgorithmIdentifier.DL(alg);
			HashingAlgorithm hashAlg = nonSigAlg.GL();

			//hashing object can not be null
			if (hashAlg == null)
			{
				// Thrown rather than returning false, so an unsupported algorithm can be told
				// apart from a bad signature or challenge.
				throw new System.Security.Cryptography.CryptographicException("Unsupported hash algorithm.");
			}

			//hash the Public Key and Challenge
			byte[] hash = hashAlg.ComputeHash(this.publicKeyAndChallenge.Value);

			//validate the digital signature
			using (AsymmetricKeyAlgorithm key = new AsymmetricKeyAlgorithm())
			{
				// The key comes from the request itself, so a valid signature shows the request
				// was signed by the holder of that key.
				key.ImportKey(this.publicKeyAndChallengeObject.PublicKey);

				//wrong signature
				if (!key.VerifyHash(hash, alg, this.signature.Contents))
				{
					// The signature is checked before the challenge; either failure gives the same
					// false result.
					return false;
				}
			}


			//check SPKAC challenga value
			if (this.publicKeyAndChallengeObject.Challenge != challenge)
			{
				// Exact, case-sensitive comparison of the decoded challenge with the expected one.
				return false;
			}

			return true;
		}


		/// <summary>
		/// Gets the <c>PublicKeyInfo</c>.
		/// </summary>
		public PublicKeyInfo PublicKey
		{
			get
			{
				return this.publicKeyAndChallengeObject.PublicKey;
			}
		}


		/// <summary>
		/// Gets the <c>PublicKeyInfo</c>.
		/// </summary>
		[Obsolete("This property is deprecated. Use PublicKey property instead.")]
		public SubjectPublicKeyInfo PublicKeyInfo
		{
			get
			{
				return this.publicKeyAndChallengeObject.PublicKey.ToSubjectPublicKeyInfo();
			}
		}


		#region IAsn1Node Members

		void IAsn1Node.UH(Asn1Type asn1Type, bool raw, int tag)
		{
			BerReader.V(Asn1Type.Sequence, asn1Type, raw);
		}


		IAsn1Node IAsn1Node.VH(Asn1Type asn1type, bool raw, int tag)
		{
			// Untagged items are numbered by their position in the sequence: 0, 1, 2.
			switch (tag)
			{
				//publics key and challenge:
				case 0:
					this.publicKeyAndChallenge = new Asn1RawNode();
					// The raw encoded bytes are kept because the signature covers exactly these
					// bytes; a re-encoding might not match them byte for byte.
					return this.publicKeyAndChallenge;

				//signature algorithm:
				case 1:
					this.signatureAlgorithm = new AlgorithmIdentifier();
					return this.signatureAlgorithm;

				//signature:
				case 2:
					this.signature = new Asn1BitString();
					return this.signature;
			}
			// Items after the third get no receiver.
			return null;
		}


		/// <summary>
		/// The sequence has no content of its own; all data goes to the item receivers.
		/// </summary>
		void IAsn1Node.WH(byte[] buffer, int offset, int length)
		{
		}


		void IAsn1Node.XH()
		{
			// All three parts must be present before the inner structure is decoded.
			if (this.publicKeyAndChallenge == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Public key and challenge not found in SPKAC.");
			}


			if (this.signatureAlgorithm == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Signature algorithm not found in SPKAC.");
			}

			if (this.signature == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Signature not found in SPKAC.");
			}

			//decode PublicKeyAndChallenge from byte array
			this.publicKeyAndChallengeObject = new PublicKeyAndChallenge();
			// A second decode of the same raw bytes gives the structured view used by Validate and
			// PublicKey.
			BerReader.T(this.publicKeyAndChallengeObject, this.publicKeyAndChallenge.Value);
		}


		void IAsn1Node.YH(DerWriter coder)
		{
			//encode all
			coder.N(new IAsn1Node[] { this.publicKeyAndChallenge, this.signatureAlgorithm, this.signature });
		}
		#endregion
	}


	/// <summary>
	/// Represents PublicKeyAndChallenge structure
	/// </summary>
	internal class PublicKeyAndChallenge : IAsn1Node
	{
		private PublicKeyInfo publicKeyInfo;
		private Asn1CharacterString challenge;

		/// <summary>
		/// Inits.
		/// </summary>
		internal PublicKeyAndChallenge()
		{
		}

		/// <summary>
		/// Challenge value
		/// </summary>
		public string Challenge
		{
			get
			{
				return this.challenge.ToString();
			}
		}


		/// <summary>
		/// Gets the RSA parameters of the public key.
		/// </summary>
		public System.Security.Cryptography.RSAParameters GetRSAParameters()
		{
			return this.publicKeyInfo.GetRSAParameters();
		}


		/// <summary>
		/// Subject public key and algorithm
		/// </summary>
		public PublicKeyInfo PublicKey
		{
			get
			{
				return this.publicKeyInfo;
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
				//public key info
				case 0:
					this.publicKeyInfo = new PublicKeyInfo();
					return this.publicKeyInfo;
				//challenge
				case 1:
					this.challenge = new Asn1CharacterString();
					return this.challenge;
			}
			return null;
		}


		void IAsn1Node.WH(byte[] buffer, int offset, int length)
		{
		}


		void IAsn1Node.XH()
		{
			// Both fields are required, so PublicKey and Challenge are set once decoding succeeds.
			if (this.publicKeyInfo == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Public key info not found in public key and challenge.");
			}

			if (this.challenge == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Challenge not found in public key and challenge.");
			}
		}


		void IAsn1Node.YH(DerWriter coder)
		{
			coder.N(new IAsn1Node[] { this.publicKeyInfo, this.challenge });
		}
		#endregion
	}


	/// <summary>
	/// Represents CertificationRequestInfo structure
	/// </summary>
	internal class CertificationRequestInfo : IAsn1Node
	{
		private Asn1Integer version;
		private DistinguishedNameNode subject;
		private PublicKeyInfo subjectPublicKeyInfo;
		private CryptographicAttributeCollection attributes = new CryptographicAttributeCollection();

		/// <summary>
		/// Inits.
		/// </summary>
		internal CertificationRequestInfo()
		{
			this.version = new Asn1Integer(0);
		}

		/// <summary>
		/// Subect
		/// </summary>
		public DistinguishedName SubjectName
		{
			get
			{
				return this.subject.L;
			}
			set
			{
				if (value == null)
				{
					this.subject = null;
					return;
				}

				this.subject = new DistinguishedNameNode(value);
			}
		}


		/// <summary>
		/// Additional attributes (not common)
		/// </summary>
		public CryptographicAttributeCollection Attributes
		{
			get
			{
				return this.attributes;
			}
		}


		/// <summary>
		/// Subject public key and algorithm
		/// </summary>
		public PublicKeyInfo PublicKey
		{
			get
			{
				return this.subjectPublicKeyInfo;
			}
			set
			{
				this.subjectPublicKeyInfo = value;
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
				//version
				case 0:
					this.version = new Asn1Integer();
					return this.version;
				//subject:
				case 1:
					this.subject = new DistinguishedNameNode();
					return this.subject;
				//subjectPublicKeyInfo
				case 2:
					this.subjectPublicKeyInfo = new PublicKeyInfo();
					return this.subjectPublicKeyInfo;
				//attributes
				case 65536:
					// Attributes arrive as context tag [0], reported as 65536; the wrapper reads
					// the implicitly tagged content as a SET into the existing collection.
					return new ImplicitTaggedNode(this.attributes, 0, Asn1Type.Set);
			}
			return null;
		}


		void IAsn1Node.WH(byte[] buffer, int offset, int length)
		{
		}

		void IAsn1Node.XH()
		{
			if (this.version == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Version not found in public key and challenge.");
			}

			if (this.subject == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Subject not found in public key and challenge.");
			}

			if (this.subjectPublicKeyInfo == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Public key info not found in public key and challenge.");
			}

			//convert the buffers
			this.subjectPublicKeyInfo.FillMembers();
			// These steps turn the buffered raw content into members, so they must wait until
			// every item has been received.
			this.attributes.FillMembers();
		}


		void IAsn1Node.YH(DerWriter coder)
		{
			// Attributes are always written, even when the collection is empty.
			coder.N(new IAsn1Node[] { this.version, this.subject, this.subjectPublicKeyInfo, new ImplicitTaggedNode(this.attributes, 0, Asn1Type.Set) });
		}
		#endregion
	}
}
