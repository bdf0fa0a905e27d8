using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// An X.509 certificate revocation list (RFC 5280, section 5.1). The signed part is kept as it
	/// was encoded and parsed from those bytes.
	/// <code>
	/// CertificateList ::= SEQUENCE {
	///   tbsCertList TBSCertList,
	///   signatureAlgorithm AlgorithmIdentifier,
	///   signatureValue BIT STRING }
	/// </code>
	/// </summary>
	public class CertificateRevocationList : IAsn1Node
	{
		private Asn1RawNode _tbsCertListBytes;
		private AlgorithmIdentifier _signatureAlgorithm;
		private Asn1BitString _signature;
		private TBSCertList _tbsCertList;

		internal CertificateRevocationList()
		{
		}

		internal RevokedCertificateCollection RevokedCertificates
		{
			get { return _tbsCertList.RevokedCertificates; }
		}

		/// <summary>
		/// Checks a parsed list: the signature algorithm outside the signed part must be the one
		/// inside it.
		/// </summary>
		internal void ValidateParsedContentInternal()
		{
			if (!Asn1Integer.AreEqual(DerWriter.W(_signatureAlgorithm), DerWriter.W(_tbsCertList.Algorithm)))
				throw new CryptographicException("Signature algorithms do not match.");
		}

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0: return _tbsCertListBytes = new Asn1RawNode();
				case 1: return _signatureAlgorithm = new AlgorithmIdentifier();
				case 2: return _signature = new Asn1BitString();
				default: return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (_tbsCertListBytes == null || _signatureAlgorithm == null || _signature == null)
				throw new CryptographicException("Invalid certificate revocation list.");

			_tbsCertList = new TBSCertList();
			BerReader.T(_tbsCertList, _tbsCertListBytes.Value);
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			writer.N(_tbsCertListBytes, _signatureAlgorithm, _signature);
		}
	}
}
