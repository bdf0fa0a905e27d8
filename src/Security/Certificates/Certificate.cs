using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// An X.509 certificate. Its fields are read from the parsed structure (CertificateStructure); its private key,
	/// when it has one, and chain building come from the framework's X509Certificate2.
	/// </summary>
	public class Certificate : IAsn1RawNode
	{
		private X509Certificate2 _certificate;
		private CertificateStructure _structure;

		/// <summary>
		/// Collects the encoding while the certificate is parsed as an ASN.1 node.
		/// </summary>
		private Asn1RawNode _encoding;

		internal Certificate()
		{
		}

		/// <summary>
		/// Loads a certificate from its DER or PEM encoding, or from a PKCS #12 file without a
		/// password (the certificate then has its private key).
		/// </summary>
		public Certificate(byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			Load(new X509Certificate2(data));
		}

		internal Certificate(X509Certificate2 certificate)
		{
			Load(certificate);
		}

		private void Load(X509Certificate2 certificate)
		{
			_certificate = certificate;
			_structure = new CertificateStructure(certificate.RawData);
		}

		internal X509Certificate2 X509
		{
			get { return _certificate; }
		}

		public byte[] GetRawCertData()
		{
			return _certificate.GetRawCertData();
		}

		public DistinguishedName GetSubject()
		{
			return _structure.SL;
		}

		public DistinguishedName GetIssuer()
		{
			return _structure.WK;
		}

		/// <summary>
		/// The serial number as the certificate encodes it: big-endian, with a leading zero byte
		/// when the first bit is set.
		/// </summary>
		public byte[] GetSerialNumber()
		{
			return _structure.QL;
		}

		/// <summary>
		/// The value of the subject key identifier extension, or null when there is none.
		/// </summary>
		public byte[] GetSubjectKeyIdentifier()
		{
			CertificateExtension extension = Extensions["2.5.29.14"];
			return extension == null ? null : Asn1OctetString.Read(extension.Value).Contents;
		}

		/// <summary>
		/// The subject's public key: the content of the subjectPublicKey bit string.
		/// </summary>
		public byte[] GetPublicKey()
		{
			return _structure.UL();
		}

		internal CertificateExtensionCollection Extensions
		{
			get { return _structure.AL; }
		}

		public KeyAlgorithm KeyAlgorithm
		{
			get { return _structure.TL.FL(); }
		}

		/// <summary>
		/// The RSA key's parameters; with includePrivateParameters, those of the private key. With
		/// silent, a private key that would ask the user for consent is refused.
		/// </summary>
		public RSAParameters GetRSAParameters(bool includePrivateParameters, bool silent)
		{
			// Checked first: the framework can't make a key object of every other algorithm
			if (KeyAlgorithm != KeyAlgorithm.RSA)
				throw new CertificateException("The certificate's key is not an RSA key.");
			RSA rsa = (RSA)(includePrivateParameters ? PrivateKey(silent) : _certificate.PublicKey.Key);
			return rsa.ExportParameters(includePrivateParameters);
		}

		/// <summary>
		/// Signs a hash with the private key, as <see cref="AsymmetricKeyAlgorithm.SignHash"/> does.
		/// </summary>
		public byte[] SignHash(byte[] hash, SignatureHashAlgorithm hashAlgorithm, bool silent)
		{
			using (AsymmetricKeyAlgorithm key = AsymmetricKeyAlgorithm.CreateFrom(PrivateKey(silent), false))
				return key.SignHash(hash, hashAlgorithm);
		}

		/// <summary>
		/// Decrypts data encrypted for the certificate's RSA key with PKCS #1 v1.5 padding.
		/// </summary>
		public byte[] Decrypt(byte[] data, bool silent)
		{
			RSA rsa = PrivateKey(silent) as RSA;
			if (rsa == null)
				throw new CertificateException("Only an RSA key can decrypt.");
			return rsa.Decrypt(data, RSAEncryptionPadding.Pkcs1);
		}

		/// <summary>
		/// The private key. A silent caller may not get a key that asks the user for consent.
		/// </summary>
		private AsymmetricAlgorithm PrivateKey(bool silent)
		{
			if (!_certificate.HasPrivateKey)
				throw new CertificateException("The certificate has no private key.");

			AsymmetricAlgorithm key = _certificate.PrivateKey;
			ICspAsymmetricAlgorithm csp = key as ICspAsymmetricAlgorithm;
			if (silent && csp != null && csp.CspKeyContainerInfo.Protected)
				throw new CertificateException("The private key asks the user for consent.");
			return key;
		}

		#region ASN.1

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
			_encoding = new Asn1RawNode();
			_encoding.UH(type, constructed, index);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			return _encoding.VH(type, constructed, index);
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
			_encoding.WH(data, offset, count);
		}

		void IAsn1Node.XH()
		{
			_encoding.XH();
			Load(new X509Certificate2(_encoding.Value));
			_encoding = null;
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			writer.Expain(GetRawCertData());
		}

		#endregion
	}
}
