using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// The public key of an X.509 certificate or request (SubjectPublicKeyInfo: the key algorithm
	/// and the key as a bit string). An RSA key is an RSAPublicKey, a DSA key the INTEGER Y with
	/// P, Q and G in the algorithm's parameters.
	/// </summary>
	[Serializable]
	public class PublicKeyInfo : IAsn1Node
	{
		private AlgorithmIdentifier _algorithm;
		private Asn1BitString _publicKey;

		public PublicKeyInfo()
		{
		}

		public PublicKeyInfo(RSAParameters parameters)
		{
			_algorithm = new AlgorithmIdentifier(new ObjectIdentifier(ObjectIdentifierAsn1Type.RsaEncryption), new Asn1Null().GetDerEncoding());
			_publicKey = new Asn1BitString(DerWriter.W(new RsaPublicKeyBlob(parameters)), 0);
		}

		public PublicKeyInfo(DSAParameters parameters)
		{
			DssParamsBlob domain = new DssParamsBlob(new Asn1Integer(parameters.P, false), new Asn1Integer(parameters.Q, false), new Asn1Integer(parameters.G, false));
			_algorithm = new AlgorithmIdentifier(new ObjectIdentifier(ObjectIdentifierAsn1Type.DsaPublicKey), DerWriter.W(domain));
			_publicKey = new Asn1BitString(new Asn1Integer(parameters.Y, false).GetDerEncoding(), 0);
		}

		/// <summary>
		/// The key algorithm with its parameters.
		/// </summary>
		public AlgorithmIdentifier KeyAlgorithm
		{
			get { return _algorithm; }
		}

		public KeyAlgorithm GetKeyAlgorithm()
		{
			return _algorithm.FL();
		}

		/// <summary>
		/// The content of the key's bit string.
		/// </summary>
		public byte[] GetPublicKey()
		{
			return _publicKey.Contents;
		}

		public RSAParameters GetRSAParameters()
		{
			if (GetKeyAlgorithm() != Certificates.KeyAlgorithm.RSA)
				throw new CryptographicException("Not an RSA key.");

			RsaPublicKeyBlob key = new RsaPublicKeyBlob();
			BerReader.T(key, _publicKey.Contents);
			return key.GetKey();
		}

		public DSAParameters GetDSAParameters()
		{
			if (GetKeyAlgorithm() != Certificates.KeyAlgorithm.DSA || _algorithm.Parameters == null)
				throw new CryptographicException("Not a DSA key with parameters.");

			DssParamsBlob domain = new DssParamsBlob();
			BerReader.T(domain, _algorithm.Parameters);
			DSAParameters parameters = domain.GetKey();
			parameters.Y = Asn1Integer.ToMinimalUnsigned(Asn1Integer.Read(_publicKey.Contents).Contents);
			return parameters;
		}

		public SubjectPublicKeyInfo ToSubjectPublicKeyInfo()
		{
			PublicKeyInfo copy = new SubjectPublicKeyInfo(true);
			copy._algorithm = _algorithm;
			copy._publicKey = _publicKey;
			return (SubjectPublicKeyInfo)copy;
		}

		public byte[] Encode()
		{
			return DerWriter.W(this);
		}

		/// <summary>
		/// Checks after parsing that the key is one of the algorithm's keys.
		/// </summary>
		internal void FillMembers()
		{
			switch (GetKeyAlgorithm())
			{
				case Certificates.KeyAlgorithm.RSA: GetRSAParameters(); break;
				case Certificates.KeyAlgorithm.DSA: GetDSAParameters(); break;
			}
		}

		#region ASN.1

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0: return _algorithm = new AlgorithmIdentifier();
				case 1: return _publicKey = new Asn1BitString();
				default: return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (_algorithm == null || _publicKey == null)
				throw new CryptographicException("Invalid public key info.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			writer.N(_algorithm, _publicKey);
		}

		#endregion
	}
}
