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
	public class CertificateRevocationList : UB
	{
		private ZB _tbsCertListBytes;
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
			if (!Asn1Integer.AreEqual(FC.W(_signatureAlgorithm), FC.W(_tbsCertList.Algorithm)))
				throw new CryptographicException("Signature algorithms do not match.");
		}

		void UB.UH(Asn1Type type, bool constructed, int index)
		{
			EC.V(Asn1Type.Sequence, type, constructed);
		}

		UB UB.VH(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0: return _tbsCertListBytes = new ZB();
				case 1: return _signatureAlgorithm = new AlgorithmIdentifier();
				case 2: return _signature = new Asn1BitString();
				default: return null;
			}
		}

		void UB.WH(byte[] data, int offset, int count)
		{
		}

		void UB.XH()
		{
			if (_tbsCertListBytes == null || _signatureAlgorithm == null || _signature == null)
				throw new CryptographicException("Invalid certificate revocation list.");

			_tbsCertList = new TBSCertList();
			EC.T(_tbsCertList, _tbsCertListBytes.Value);
		}

		void UB.YH(FC writer)
		{
			writer.N(_tbsCertListBytes, _signatureAlgorithm, _signature);
		}
	}
}
