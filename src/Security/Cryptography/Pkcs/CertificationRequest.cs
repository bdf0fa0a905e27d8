/*
 * Builds, signs, parses, verifies and encodes PKCS #10 certification requests, and maps the PKCS
 * #7 ContentInfo and EncryptedContentInfo structures to ASN.1. A CertificationRequest either
 * starts from a subject and public key, or is read from DER or PEM input through its IAsn1Node
 * members, which fill the three top-level fields and then decode the inner request info. Signing
 * packs the collected extensions into an extension request attribute, DER-encodes the request
 * info, hashes that encoding and signs it. The signature field doubles as the signed state: Encode
 * and Validate need it, and every public Sign overload refuses once it is set. The helper classes
 * follow the same pattern, reading through VH and XH and writing through YH.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents a certification request in the PKCS #10 format.
	/// </summary>
	public class CertificationRequest: IAsn1Node
	{
		#region Fields

		/// <summary>
		/// Encoded CertificationRequestInfo that the signature covers. VH fills it while parsing,
		/// and Sign sets it to freshly written DER. Validate hashes these bytes and YH writes them,
		/// so later edits to certificationRequestInfo or the extensions do not change a request
		/// that is already signed.
		/// </summary>
		private Asn1RawNode rawCertificationRequestInfo;
		/// <summary>
		/// Null on a new request until a public Sign overload sets it. GetHashAlgorithm and RL read
		/// it, so they need a signed or parsed request.
		/// </summary>
		private AlgorithmIdentifier signatureAlgorithm;
		/// <summary>
		/// Null means unsigned. Sign throws once it is set, and Encode and Validate throw while it
		/// is null.
		/// </summary>
		private Asn1BitString signature;
		/// <summary>
		/// Decoded form of the request info. A new request builds it directly; on a parsed request
		/// XH decodes it from rawCertificationRequestInfo.
		/// </summary>
		private CertificationRequestInfo certificationRequestInfo;
		/// <summary>
		/// On a new request this is the same object as the info's SubjectName; on a parsed one XH
		/// fills it from SubjectName.C().
		/// </summary>
		private DistinguishedName subject;
		/// <summary>
		/// Holds certificate extensions rather than PKCS #10 attributes. Sign packs them into one
		/// extension request attribute, and XH rebuilds them from that attribute.
		/// </summary>
		private CertificateExtensionCollection attributes;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the CertificationRequest class.
		/// </summary>
		/// <param name="subject">Subject of the new certification request. This value is mandatory.</param>
		/// <param name="publicKey">Public key to be certified.</param>
		public CertificationRequest(DistinguishedName subject, PublicKeyInfo publicKey)
		{
			if (subject == null)
				throw new ArgumentNullException("subject");

			if (publicKey == null)
				throw new ArgumentNullException("publicKey");

			this.certificationRequestInfo = new CertificationRequestInfo();
			this.certificationRequestInfo.SubjectName = subject;
			this.certificationRequestInfo.PublicKey = publicKey;

			this.subject = subject;
			this.attributes = new CertificateExtensionCollection();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificationRequest" /> class by using the specified certification request.
		/// </summary>
		/// <param name="request">Certification request either in base64-encoded or binary (DER) format.</param>
		public CertificationRequest(byte[] request)
		{
			if (request == null)
				throw new ArgumentNullException("request");
			if (request.Length == 0)
				throw new ArgumentException("No data.", "request");
			// DER input starts with the SEQUENCE tag 0x30. Any other first byte is treated as PEM
			// text, so input starting with "-----" is first turned into DER by ParseBase64Encoded.
			if (request[0] != 0x30)
			{
				request = ParseBase64Encoded(request);
			}
			// Starts empty, as for a new request; an extension request attribute replaces it.
			this.attributes = new CertificateExtensionCollection();
			// Parsing runs through the IAsn1Node callbacks below. XH throws if any element is missing.
			BerReader.T(this, request);
		}

        /// <summary>
        /// Parses the BASE64-encoded certificate request
        /// </summary>
        /// <param name="data">request in base64-encoded format.</param>
        /// <returns> refined request as byte array</returns>
        private static byte[] ParseBase64Encoded(byte[] data)
        {
            // Bytes of 0x7F or above are rejected before decoding, so only 7-bit text reaches the
            // ASCII decoder.
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] >= 0x7F)
                    throw new CryptographicException("Invalid certification request format.");
            }
            string str = EncodingTools.ASCII.GetString(data, 0, data.Length);
            // Trailing NUL padding is removed before whitespace, so text ending
            // "REQUEST-----\r\n\0\0" ends with the footer and passes the EndsWith check.
            str = str.TrimEnd( '\0').Trim();
            // Both header and footer are rewritten, so "-----BEGIN NEW CERTIFICATE REQUEST-----"
            // is accepted the same way as the plain form.
            str = str.Replace("NEW CERTIFICATE REQUEST", "CERTIFICATE REQUEST");
            const string prcp = "-----BEGIN CERTIFICATE REQUEST-----";
            const string srcp = "-----END CERTIFICATE REQUEST-----";
            if (!str.StartsWith(prcp, StringComparison.Ordinal))
                throw new CryptographicException("Invalid certification request format.");
            if (!str.EndsWith(srcp, StringComparison.Ordinal))
                throw new CryptographicException("Invalid certification request format.");
            // Keeps only the text between the markers. The line breaks left in it do no harm
            // because Convert.FromBase64String skips whitespace: a middle part of "\nQUJD\n"
            // decodes to three bytes.
            str = str.Substring(prcp.Length, str.Length - prcp.Length - srcp.Length);
            try
            {
                return Convert.FromBase64String(str);
            }
            catch (FormatException e)
            {
                // Bad Base64 surfaces as the same CryptographicException type as the format
                // checks, with the FormatException kept as the inner exception.
                throw new CryptographicException("Invalid Base-64 encoding of a certification request.", e);
            }
        }

		#endregion

		#region Operations

		/// <summary>
		/// Validates the signature on the certification request.
		/// </summary>
		public bool Validate()
		{
			// A null subject skips the subject comparison, so only the signature is checked.
			return Validate(null);
		}

		/// <summary>
		/// Validates the signature on the certification request and checks if it matches the given subject.
		/// </summary>
		public bool Validate(DistinguishedName subject)
		{
			// Thrown before any hashing, so an unsigned new request, whose signatureAlgorithm is
			// also null, never reaches GetHashAlgorithm.
			if (this.signature == null)
				throw new InvalidOperationException("The request has not been signed yet.");

			SignatureHashAlgorithm signatureHashAlgorithm;
			HashingAlgorithm alg = this.GetHashAlgorithm(out signatureHashAlgorithm);
			// Hashes the stored raw bytes instead of re-encoding certificationRequestInfo, so the
			// digest covers exactly the bytes that were signed or read.
			byte[] hash = alg.ComputeHash(this.rawCertificationRequestInfo.Value);

			using (AsymmetricKeyAlgorithm signer = new AsymmetricKeyAlgorithm())
			{
				// The key comes from the request itself, so a true result shows the request was
				// signed with the private key matching its own embedded public key.
				signer.ImportKey(this.certificationRequestInfo.PublicKey);
				if (!signer.VerifyHash(hash, signatureHashAlgorithm, this.signature.Contents))
					return false;
			}

			if (subject != null)
			{
				// Subjects match whenever their ToString text is equal. This comparison runs only
				// after the signature has verified.
				if (this.certificationRequestInfo.SubjectName.ToString() != subject.ToString())
					return false;
			}

			return true;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Signs the certification request with the specified signature algorithm, using the specified private key.
		/// </summary>
		/// <param name="privateKey">Private key to use.</param>
		/// <param name="signatureHashAlgorithm">Signature hash algorithm.</param>
		public void Sign(PrivateKeyInfo privateKey, SignatureHashAlgorithm signatureHashAlgorithm)
		{
			if (privateKey == null)
				throw new ArgumentNullException("privateKey");
			if (this.signature != null)
				throw new InvalidOperationException("The request has already been signed.");

			// Must be set before the private Sign, because GetHashAlgorithm reads it. The key
			// algorithm is taken from the request's public key, not from privateKey.
			this.signatureAlgorithm = AlgorithmIdentifier.CL(signatureHashAlgorithm, this.certificationRequestInfo.PublicKey.GetKeyAlgorithm());

			using (AsymmetricKeyAlgorithm algorithm = new AsymmetricKeyAlgorithm())
			{
				// This overload owns the algorithm object it creates and disposes it after
				// signing.
				algorithm.ImportKey(privateKey);
				this.Sign(algorithm);
			}
		}

		/// <summary>
		/// Signs the certification request with the specified signature algorithm.
		/// </summary>
		/// <param name="algorithm">Signature algorithm, i.e. the private key to use.</param>
		/// <param name="signatureHashAlgorithm">Signature hash algorithm.</param>
		public void Sign(AsymmetricKeyAlgorithm algorithm, SignatureHashAlgorithm signatureHashAlgorithm)
		{
			if (algorithm == null)
				throw new ArgumentNullException("algorithm");
			if (this.signature != null)
				throw new InvalidOperationException("The request has already been signed.");

			this.signatureAlgorithm = AlgorithmIdentifier.CL(signatureHashAlgorithm, this.certificationRequestInfo.PublicKey.GetKeyAlgorithm());

			// The caller's algorithm is used as it is and is not disposed here.
			this.Sign(algorithm);
		}

        /// <summary>
        /// Signs the certification request with the specified signature algorithm.
        /// </summary>
        /// <param name="algorithm">Signature algorithm.</param>
        /// <param name="signatureHashAlgorithm">Signature hash algorithm.</param>
        public void Sign(AsymmetricAlgorithm algorithm, SignatureHashAlgorithm signatureHashAlgorithm)
        {
            if (algorithm == null)
                throw new ArgumentNullException("algorithm");
            if (this.signature != null)
                throw new InvalidOperationException("The request has already been signed.");

            this.signatureAlgorithm = AlgorithmIdentifier.CL(signatureHashAlgorithm, this.certificationRequestInfo.PublicKey.GetKeyAlgorithm());

            // Only the wrapper made by CreateFrom is disposed here, not the caller's algorithm.
            using (AsymmetricKeyAlgorithm algorithmImpl = AsymmetricKeyAlgorithm.CreateFrom(algorithm, false))
            {
                this.Sign(algorithmImpl);
            }
        }

        /// <summary>
        /// Shared by the three public Sign overloads, which must set signatureAlgorithm first. It
        /// packs the extensions, fixes the DER of the request info into
        /// rawCertificationRequestInfo, then hashes that DER and stores the encoded signature; from
        /// then on the request counts as signed.
        /// </summary>
        private void Sign(AsymmetricKeyAlgorithm algorithm)
        {
            SignatureHashAlgorithm shal;
            HashingAlgorithm alg = this.GetHashAlgorithm(out shal);

            // The extension request attribute is added only when there is at least one extension,
            // so a request without extensions carries no such attribute. Because the public
            // overloads refuse to sign twice, the attribute is added at most once.
            if (this.attributes.Count > 0)
            {
                byte[] extensions = DerWriter.W(this.attributes);
                CryptographicAttributeNode attribute = new CryptographicAttributeNode(
                    CertificationRequest.extensionRequestOid,
                    new byte[][] { extensions });
                this.certificationRequestInfo.Attributes.Add(attribute);
            }

            this.attributes.KK();
            this.certificationRequestInfo.Attributes.KK();

            // This DER is both what gets hashed and what Encode later emits, which keeps the
            // signature and the output in step.
            byte[] der = DerWriter.W(this.certificationRequestInfo);
            this.rawCertificationRequestInfo = new Asn1RawNode(der);

            byte[] hash = alg.ComputeHash(der);
            // The raw result of SignHash goes through CryptoHelper.EncodeSignature, together with
            // the signature algorithm, before it is stored.
            byte[] signature = CryptoHelper.EncodeSignature(algorithm.SignHash(hash, shal), this.signatureAlgorithm.FL());
            this.signature = new Asn1BitString(signature, 0);
        }

        /// <summary>
        /// Throws CryptographicException when no HashingAlgorithm is found for the signature
        /// algorithm; both Validate and Sign rely on this for unsupported hashes.
        /// </summary>
        private HashingAlgorithm GetHashAlgorithm(out SignatureHashAlgorithm hashAlgorithm)
        {
            hashAlgorithm = this.signatureAlgorithm.EL();
            AlgorithmIdentifier algID = AlgorithmIdentifier.DL(hashAlgorithm);
            HashingAlgorithm alg = algID.GL();
            if (alg == null)
                throw new CryptographicException("Unsupported hash algorithm.");

            return alg;
        }
		
		#endregion

        #region Public Properties

        /// <summary>
        /// Gets the < see cref="PublicKeyInfo"/> object of the public key to be certified.
        /// </summary>
        public PublicKeyInfo PublicKey { get { return this.certificationRequestInfo.PublicKey; } }

        /// <summary>
        /// Gets the < see cref="SubjectPublicKeyInfo"/> object of the public key to be certified.
        /// </summary>
        [Obsolete("This property is deprecated. Use PublicKey property instead.", false)]
        public SubjectPublicKeyInfo PublicKeyInfo { get { return this.certificationRequestInfo.PublicKey.ToSubjectPublicKeyInfo(); } }

        /// <summary>
        /// Gets the subject of the certification request.
        /// </summary>
        public DistinguishedName Subject { get { return this.subject; } }

        /// <summary>
        /// Gets list of alternative (DNS) hostnames which the certificate should be valid for.
        /// </summary>
        public string[] GetAlternativeHostnames()
        {
            CertificateExtension alternativeNames = null;

            for (int i = 0; i < attributes.Count; i++)
            {
                if (attributes[i].Oid == "2.5.29.17")
                {
                    alternativeNames = attributes[i];
                    break;
                }
            }

            // Returns null rather than an empty array, both when the extension is missing and when
            // it holds no names of that type.
            if (alternativeNames == null)
                return null;

            IA5StringCollection subjAltName = new IA5StringCollection();
            BerReader.T(subjAltName, alternativeNames.Value);

            ArrayList alternativeHostNamesArray = new ArrayList();

            foreach (string alternativeHostName in subjAltName.GetValues(GeneralNameType.B))
                alternativeHostNamesArray.Add(alternativeHostName);

            if (alternativeHostNamesArray.Count == 0)
                return null;

            return (string[])alternativeHostNamesArray.ToArray(typeof(string));
        }

        /// <summary>
        /// Gets the list of certificate request attributes.
        /// </summary>
        public CryptographicAttributeCollection Attributes { get { return this.certificationRequestInfo.Attributes; } }

        /// <summary>
        /// Gets the list of certificate extensions.
        /// </summary>
        public CertificateExtensionCollection CertificateExtensions { get { return this.attributes; } }

        /// <summary>
        /// Reads from signatureAlgorithm, so it needs a signed or parsed request.
        /// </summary>
        internal SignatureHashAlgorithm RL
        {
            get
            {
                return signatureAlgorithm.EL();
            }
        }		

		#endregion

        #region Public Methods

        /// <summary>
        /// Encodes the certification request (and the signature) as a byte array.
        /// </summary>
        public byte[] Encode()
        {
            if (this.signature == null)
                throw new InvalidOperationException("The request has not been signed yet.");

            // YH writes the stored raw request info, so changes made after Sign do not appear in
            // the output.
            return DerWriter.W(this);
        }

        /// <summary>
        /// Encodes the certification request as DER, or for Base64Der as PEM text
        /// ("-----BEGIN CERTIFICATE REQUEST-----", 64 characters a line).
        /// </summary>
        public byte[] Encode(CertificateFormat format)
        {
            // Encode() runs first, so an unsigned request throws InvalidOperationException for
            // either format.
            byte[] der = this.Encode();
            if (format == CertificateFormat.Der)
                return der;
            if (format != CertificateFormat.Base64Der)
                throw ExceptionTools.CreateArgumentOutOfRangeException("format", format, "Unsupported certification request format.");

            string base64 = Convert.ToBase64String(der);
            StringBuilder pem = new StringBuilder("-----BEGIN CERTIFICATE REQUEST-----\n");
            // Splits the text into 64-character lines, with a shorter last one. A 100-byte DER
            // gives 136 Base64 characters, written as lines of 64, 64 and 8, each ended by '\n'.
            for (int i = 0; i < base64.Length; i += 64)
                pem.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
            pem.Append("-----END CERTIFICATE REQUEST-----\n");
            return EncodingTools.ASCII.GetBytes(pem.ToString());
        }

        #endregion

		#region Serialization

        /// <summary>
        /// Passes the expected Sequence type and the actual type to BerReader.V for the request's
        /// top level.
        /// </summary>
        void IAsn1Node.UH(Asn1Type dataType, bool isChoice, int index)
        {
            BerReader.V(Asn1Type.Sequence, dataType, isChoice);
        }

        /// <summary>
        /// Indexes 0, 1 and 2 are the three top-level elements in order: request info, signature
        /// algorithm and signature. Each new node is kept in its field so XH can check it; any
        /// other index returns null.
        /// </summary>
        IAsn1Node IAsn1Node.VH(Asn1Type dataType, bool isChoice, int index)
        {
            switch (index)
            {
                case 0:
                    // Kept undecoded so that Validate can hash the exact bytes; XH decodes
                    // certificationRequestInfo from its Value.
                    this.rawCertificationRequestInfo = new Asn1RawNode();
                    return this.rawCertificationRequestInfo;
                case 1:
                    this.signatureAlgorithm = new AlgorithmIdentifier();
                    return this.signatureAlgorithm;
                case 2:
                    this.signature = new Asn1BitString();
                    return this.signature;
            }

            return null;
        }

        void IAsn1Node.WH(byte[] A, int B, int C) { }

        /// <summary>
        /// Runs after the elements are read. All three must be present; then the inner info is
        /// decoded, the subject is taken from it, and the extensions are rebuilt from an extension
        /// request attribute.
        /// </summary>
        void IAsn1Node.XH()
        {
            if (this.rawCertificationRequestInfo == null)
                throw new CryptographicException("Certificate request info not found in certification request.");
            if (this.signatureAlgorithm == null)
                throw new CryptographicException("Signature algorithm not found in certification request.");
            if (this.signature == null)
                throw new CryptographicException("Signature not found in certification request.");

            this.certificationRequestInfo = new CertificationRequestInfo();
            BerReader.T(this.certificationRequestInfo, this.rawCertificationRequestInfo.Value);

			this.subject = this.certificationRequestInfo.SubjectName.C();

            foreach (CryptographicAttributeNode attribute in this.certificationRequestInfo.Attributes)
            {
                // Extension request attributes with no values are skipped. If several qualify,
                // each one replaces the collection, so the last one wins.
                if (attribute.Oid.Value == CertificationRequest.extensionRequestOid.Value && attribute.Values.Count != 0)
                {
                    byte[] values = attribute.Values[0];
                    this.attributes = new CertificateExtensionCollection(values);
                    this.attributes.KK();
                }                
            }
        }

        /// <summary>
        /// Writes the same three elements in the order VH reads them.
        /// </summary>
        void IAsn1Node.YH(DerWriter A)
        {
            A.N(new IAsn1Node[] { this.rawCertificationRequestInfo, this.signatureAlgorithm, this.signature }); }

		#endregion

        #region Constants

        /// <summary>
        /// PKCS #9 extensionRequest OID. Sign uses it to pack the extensions and XH uses it to find
        /// them.
        /// </summary>
        private readonly static ObjectIdentifier extensionRequestOid = (ObjectIdentifier)"1.2.840.113549.1.9.14";

        #endregion
    }

    #region Helper Classes

    /// <summary>
    /// Represents the content type and content of a PKCS #7-signed-data-formatted message.
    /// </summary>
    public class ContentInfo
    {
        /// <summary>
        /// Readonly and fixed at construction, while C can replace the content.
        /// </summary>
        private readonly ObjectIdentifier type;
        private byte[] content;

        /// <summary>
        /// Initializes a new instance of the ContentInfo class with the specified OCTET STRING content of default type.
        /// </summary>
        public ContentInfo(byte[] content) : this(new ObjectIdentifier("1.2.840.113549.1.7.1"), content) { }

        /// <summary>
        /// Initializes a new instance of the ContentInfo class with the specified OCTET STRING content, and the specified type.
        /// </summary>
        public ContentInfo(ObjectIdentifier contentType, byte[] content)
        {
            if (contentType == null)
                throw new ArgumentNullException("contentType");
            if (content == null)
                throw new ArgumentNullException("content");

            this.type = contentType;
            this.content = content;
        }

        /// <summary>
        /// Gets the type of the content contained in the < see cref="Content"/> byte array.
        /// </summary>
        public ObjectIdentifier ContentType { get { return this.type; } }

        /// <summary>
        /// Gets the BER-encoded OCTET STRING content of a PKCS #7 signed message.
        /// </summary>
        public byte[] Content { get { return this.content; } }

        /// <summary>
        /// Replaces the content bytes and leaves ContentType unchanged.
        /// </summary>
        internal void C(byte[] content) { this.content = content; }
    }

    /// <summary>
    /// Maps a SEQUENCE of a content type and an optional content octet string under explicit tag 0.
    /// It is read through VH and XH and written through YH, and missing content is simply left out
    /// on write.
    /// </summary>
    internal class ContentInfoWrapper : IAsn1Node
    {
        private ObjectIdentifierAsn1Type contentType;
        private Asn1OctetString content;

        public ContentInfoWrapper() { }

        /// <summary>
        /// A null info yields the 1.2.840.113549.1.7.1 data type with no content. With lazy set,
        /// only the type is taken from info, and the content stays absent until UK is set.
        /// </summary>
        public ContentInfoWrapper(ContentInfo info, bool lazy)
        {
            if (info == null)
            {
                this.contentType = new ObjectIdentifierAsn1Type("1.2.840.113549.1.7.1");
                return;
            }

            this.contentType = new ObjectIdentifierAsn1Type(info.ContentType);

            if (!lazy)
            {
                this.content = new Asn1OctetString(info.Content, false);
            }
        }

        public ObjectIdentifierAsn1Type UE { get { return this.contentType; } }

        /// <summary>
        /// Null maps to no content both ways, so setting null drops the tagged element from the
        /// encoding.
        /// </summary>
        public byte[] UK
        {
            get { return this.content == null ? null : this.content.Contents; }
            set { this.content = value == null ? null : new Asn1OctetString(value, false); }
        }

        /// <summary>
        /// The copy shares the content type object and wraps the same content bytes in a new Asn1OctetString.
        /// </summary>
        public ContentInfoWrapper PI()
        {
            ContentInfoWrapper ci = new ContentInfoWrapper();
            ci.contentType = this.contentType;
            if (this.content != null)
                ci.content = new Asn1OctetString(this.content.Contents, true);
            return ci;
        }

        void IAsn1Node.UH(Asn1Type dataType, bool isChoice, int index)
        {
            BerReader.V(Asn1Type.Sequence, dataType, isChoice);
        }

        IAsn1Node IAsn1Node.VH(Asn1Type dataType, bool isChoice, int index)
        {
            switch (index)
            {
                case 0: return this.contentType = new ObjectIdentifierAsn1Type();
                // The element read under index 0x00010000 goes through an explicit tag 0 wrapper
                // into content, mirroring how YH writes it.
                case 0x00010000: return new ExplicitTaggedNode(this.content = new Asn1OctetString(), 0);
                default: return null;
            }
        }

        void IAsn1Node.WH(byte[] A, int B, int C) { }
        /// <summary>
        /// Only the type is required; the content may be absent.
        /// </summary>
        void IAsn1Node.XH() { if (this.contentType == null) throw new CryptographicException("Content info does not contain a type."); }
        void IAsn1Node.YH(DerWriter A)
        {
            if (this.content == null)
                A.N(new IAsn1Node[] { this.contentType });
            else
                A.N(new IAsn1Node[] { this.contentType, new ExplicitTaggedNode(this.content, 0) });
        }
    }

    /// <summary>
    /// Write-only node around an octet string. Every parsing member throws NotSupportedException,
    /// and YH emits the wrapped value as its only child; EncryptedContentInfo uses it to place the
    /// encrypted content under an implicit tag.
    /// </summary>
    internal class NE : IAsn1Node
    {
        private readonly Asn1OctetString anyValue;

        public NE(Asn1OctetString anyValue) { this.anyValue = anyValue; }
        void IAsn1Node.UH(Asn1Type dataType, bool isChoice, int index) { throw new NotSupportedException(); }
        IAsn1Node IAsn1Node.VH(Asn1Type dataType, bool isChoice, int index) { throw new NotSupportedException(); }
        void IAsn1Node.WH(byte[] A, int B, int C) { throw new NotSupportedException(); }
        void IAsn1Node.XH() { throw new NotSupportedException(); }
        void IAsn1Node.YH(DerWriter A) { A.N(new IAsn1Node[] { this.anyValue }); }
    }

    /// <summary>
    /// Maps a SEQUENCE of content type, content encryption algorithm and optional encrypted content
    /// under implicit tag 0.
    /// </summary>
    internal class EncryptedContentInfo : IAsn1Node
    {
        private ObjectIdentifierAsn1Type contentType;
        private AlgorithmIdentifier contentEncryptionAlgorithm;
        private Asn1OctetString encryptedContent;

        public EncryptedContentInfo() { }
        /// <summary>
        /// Stores info.Content as the encrypted content as it is; nothing is encrypted here.
        /// </summary>
        public EncryptedContentInfo(ContentInfo info, AlgorithmIdentifier encryptionAlgorithmIdentifier)
        {
            this.contentType = new ObjectIdentifierAsn1Type(info.ContentType);
            this.encryptedContent = new Asn1OctetString(info.Content, false);
            this.contentEncryptionAlgorithm = encryptionAlgorithmIdentifier;
        }

        /// <summary>
        /// The copy shares the type and algorithm objects and rewraps the content bytes.
        /// encryptedContent must be set, or reading its Contents throws NullReferenceException.
        /// </summary>
        public EncryptedContentInfo PI()
        {
            EncryptedContentInfo ci = new EncryptedContentInfo();
            ci.contentType = this.contentType;
            ci.contentEncryptionAlgorithm = this.contentEncryptionAlgorithm;
            ci.encryptedContent = new Asn1OctetString(this.encryptedContent.Contents, true);
            return ci;
        }

        public ObjectIdentifierAsn1Type UE { get { return this.contentType; } }

        public AlgorithmIdentifier GM { get { return this.contentEncryptionAlgorithm; } }

        public byte[] UK
        {
            get { return this.encryptedContent == null ? null : this.encryptedContent.Contents; }
            set { this.encryptedContent = new Asn1OctetString(value, false); }
        }

        void IAsn1Node.UH(Asn1Type dataType, bool isChoice, int index)
        {
            BerReader.V(Asn1Type.Sequence, dataType, isChoice);
        }
        IAsn1Node IAsn1Node.VH(Asn1Type dataType, bool isChoice, int index)
        {
            switch (index)
            {
                case 0: return this.contentType = new ObjectIdentifierAsn1Type();
                case 1: return this.contentEncryptionAlgorithm = new AlgorithmIdentifier();
				// On read, the tagged element is taken as an implicitly tagged OctetString into
				// encryptedContent.
				case 0x00010000: return 
						new ImplicitTaggedNode(this.encryptedContent = new Asn1OctetString(), 0, Asn1Type.OctetString);
            }
            return null;
        }
        void IAsn1Node.WH(byte[] A, int B, int C) { }
        /// <summary>
        /// Type and algorithm are required. The encrypted content is optional, and YH leaves it out
        /// when it is null.
        /// </summary>
        void IAsn1Node.XH()
        {
            if (this.contentType == null)
                throw new CryptographicException("Content info does not contain a type.");
            if (this.contentEncryptionAlgorithm == null)
                throw new CryptographicException("Content info does not contain an encryption algorithm.");
        }
        /// <summary>
        /// When present, the content is written inside NE under implicit tag 0, with
        /// Asn1Type.Sequence as the underlying type.
        /// </summary>
        void IAsn1Node.YH(DerWriter A)
        {
            if (this.encryptedContent == null)
                A.N(new IAsn1Node[] { 
                    this.contentType,
                    this.contentEncryptionAlgorithm
                });
            else
                A.N(new IAsn1Node[] {
                    this.contentType,
                    this.contentEncryptionAlgorithm,
					new ImplicitTaggedNode(new NE(this.encryptedContent), 0, Asn1Type.Sequence)
				});
        }

        /// <summary>
        /// Delegates to the content encryption algorithm identifier, so that identifier must be
        /// set, as XH requires after parsing.
        /// </summary>
        internal SymmetricAlgorithm HM()
        {
            return this.contentEncryptionAlgorithm.IL();
        }
    }


    #endregion Helper Classes
}
