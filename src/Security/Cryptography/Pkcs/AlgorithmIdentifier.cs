using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// An AlgorithmIdentifier: SEQUENCE { algorithm OBJECT IDENTIFIER, parameters ANY OPTIONAL }.
	/// </summary>
	public class AlgorithmIdentifier : IAsn1Node
	{
		/// <summary>
		/// The signature, digest and key algorithms known here, with their hash and key.
		/// </summary>
		private static readonly object[][] Algorithms =
		{
			new object[] { ObjectIdentifierAsn1Type.RsaMd4, HashingAlgorithmId.MD4, KeyAlgorithm.RSA },
			new object[] { ObjectIdentifierAsn1Type.RsaMd5, HashingAlgorithmId.MD5, KeyAlgorithm.RSA },
			new object[] { ObjectIdentifierAsn1Type.RsaSha1, HashingAlgorithmId.SHA1, KeyAlgorithm.RSA },
			new object[] { ObjectIdentifierAsn1Type.RsaSha256, HashingAlgorithmId.SHA256, KeyAlgorithm.RSA },
			new object[] { ObjectIdentifierAsn1Type.RsaSha384, HashingAlgorithmId.SHA384, KeyAlgorithm.RSA },
			new object[] { ObjectIdentifierAsn1Type.RsaSha512, HashingAlgorithmId.SHA512, KeyAlgorithm.RSA },
			new object[] { ObjectIdentifierAsn1Type.DsaSha1, HashingAlgorithmId.SHA1, KeyAlgorithm.DSA },
			new object[] { ObjectIdentifierAsn1Type.Md5Digest, HashingAlgorithmId.MD5, KeyAlgorithm.Unsupported },
			new object[] { ObjectIdentifierAsn1Type.Sha1Digest, HashingAlgorithmId.SHA1, KeyAlgorithm.Unsupported },
			new object[] { ObjectIdentifierAsn1Type.Sha256Digest, HashingAlgorithmId.SHA256, KeyAlgorithm.Unsupported },
			new object[] { ObjectIdentifierAsn1Type.Sha384Digest, HashingAlgorithmId.SHA384, KeyAlgorithm.Unsupported },
			new object[] { ObjectIdentifierAsn1Type.Sha512Digest, HashingAlgorithmId.SHA512, KeyAlgorithm.Unsupported },
			new object[] { ObjectIdentifierAsn1Type.RsaEncryption, HashingAlgorithmId.None, KeyAlgorithm.RSA },
			new object[] { ObjectIdentifierAsn1Type.DsaPublicKey, HashingAlgorithmId.None, KeyAlgorithm.DSA },
		};

		private ObjectIdentifierAsn1Type _oid;
		private Asn1RawNode _parameters;

		public AlgorithmIdentifier()
		{
		}

		/// <summary>
		/// parameters is the DER encoding of the parameters, or null when there are none.
		/// </summary>
		public AlgorithmIdentifier(ObjectIdentifier oid, byte[] parameters)
		{
			_oid = new ObjectIdentifierAsn1Type(oid);
			if (parameters != null)
			{
				_parameters = new Asn1RawNode();
				BerReader.T(_parameters, parameters);
			}
		}

		public ObjectIdentifier Oid
		{
			get { return _oid.Oid; }
		}

		/// <summary>
		/// The DER encoding of the parameters, or null when there are none.
		/// </summary>
		internal byte[] Parameters
		{
			get { return _parameters == null ? null : _parameters.Value; }
		}

		/// <summary>
		/// The signature algorithm for the hash and key; RSA ones carry NULL parameters, DSA ones
		/// none.
		/// </summary>
		internal static AlgorithmIdentifier CL(SignatureHashAlgorithm hashAlgorithm, KeyAlgorithm keyAlgorithm)
		{
			HashingAlgorithmId hash = ToHashingAlgorithm(hashAlgorithm);
			foreach (object[] algorithm in Algorithms)
			{
				if (hash != HashingAlgorithmId.None && (HashingAlgorithmId)algorithm[1] == hash && (KeyAlgorithm)algorithm[2] == keyAlgorithm)
					return new AlgorithmIdentifier(new ObjectIdentifier((string)algorithm[0]), keyAlgorithm == KeyAlgorithm.DSA ? null : new Asn1Null().GetDerEncoding());
			}
			throw new CryptographicException(string.Format("Unsupported algorithm ({0} with {1}).", hashAlgorithm, keyAlgorithm));
		}

		/// <summary>
		/// The digest algorithm for the hash (the row without a key), with NULL parameters.
		/// </summary>
		internal static AlgorithmIdentifier DL(SignatureHashAlgorithm hashAlgorithm)
		{
			return CL(hashAlgorithm, KeyAlgorithm.Unsupported);
		}

		/// <summary>
		/// The hash of a signature or digest algorithm, or Unsupported.
		/// </summary>
		internal SignatureHashAlgorithm EL()
		{
			switch (HL())
			{
				case HashingAlgorithmId.MD5: return SignatureHashAlgorithm.MD5;
				case HashingAlgorithmId.SHA1: return SignatureHashAlgorithm.SHA1;
				case HashingAlgorithmId.SHA256: return SignatureHashAlgorithm.SHA256;
				case HashingAlgorithmId.SHA384: return SignatureHashAlgorithm.SHA384;
				case HashingAlgorithmId.SHA512: return SignatureHashAlgorithm.SHA512;
				default: return SignatureHashAlgorithm.Unsupported;
			}
		}

		/// <summary>
		/// The key of a signature or key algorithm, or Unsupported.
		/// </summary>
		internal KeyAlgorithm FL()
		{
			object[] algorithm = Find();
			return algorithm == null ? KeyAlgorithm.Unsupported : (KeyAlgorithm)algorithm[2];
		}

		/// <summary>
		/// The hash of a signature or digest algorithm, or null when it is not supported here.
		/// </summary>
		internal HashingAlgorithm GL()
		{
			HashingAlgorithmId id = HL();
			return HashingAlgorithm.IsSupported(id) ? new HashingAlgorithm(id) : null;
		}

		/// <summary>
		/// The hash of a signature or digest algorithm, or None.
		/// </summary>
		internal HashingAlgorithmId HL()
		{
			object[] algorithm = Find();
			return algorithm == null ? HashingAlgorithmId.None : (HashingAlgorithmId)algorithm[1];
		}

		/// <summary>
		/// The CBC cipher of a DES, triple DES, AES or RC2 content encryption algorithm, with the key
		/// size and IV of its parameters; null for other algorithms.
		/// </summary>
		internal SymmetricAlgorithm IL()
		{
			SymmetricAlgorithm cipher;
			byte[] iv;
			switch (Oid.Value)
			{
				case ObjectIdentifierAsn1Type.DesCbc:
				case ObjectIdentifierAsn1Type.TripleDesCbc:
					cipher = SymmetricKeyAlgorithm.Create(Oid.Value == ObjectIdentifierAsn1Type.DesCbc ? SymmetricKeyAlgorithmId.DES : SymmetricKeyAlgorithmId.TripleDES);
					iv = Asn1OctetString.Read(_parameters.Value).Contents;
					break;
				case ObjectIdentifierAsn1Type.Aes128Cbc:
				case ObjectIdentifierAsn1Type.Aes192Cbc:
				case ObjectIdentifierAsn1Type.Aes256Cbc:
					cipher = SymmetricKeyAlgorithm.Create(SymmetricKeyAlgorithmId.AES);
					cipher.KeySize = Oid.Value == ObjectIdentifierAsn1Type.Aes128Cbc ? 128 : Oid.Value == ObjectIdentifierAsn1Type.Aes192Cbc ? 192 : 256;
					iv = Asn1OctetString.Read(_parameters.Value).Contents;
					break;
				case ObjectIdentifierAsn1Type.RC2Cbc:
					Rc2CbcParameters parameters = new Rc2CbcParameters();
					BerReader.T(parameters, _parameters.Value);
					cipher = SymmetricKeyAlgorithm.Create(SymmetricKeyAlgorithmId.ArcTwo);
					cipher.KeySize = parameters.LL;
					iv = parameters.ML;
					break;
				default:
					return null;
			}
			cipher.Mode = CipherMode.CBC;
			cipher.IV = iv;
			return cipher;
		}

		private static HashingAlgorithmId ToHashingAlgorithm(SignatureHashAlgorithm hashAlgorithm)
		{
			switch (hashAlgorithm)
			{
				case SignatureHashAlgorithm.MD5: return HashingAlgorithmId.MD5;
				case SignatureHashAlgorithm.SHA1: return HashingAlgorithmId.SHA1;
				case SignatureHashAlgorithm.SHA256: return HashingAlgorithmId.SHA256;
				case SignatureHashAlgorithm.SHA384: return HashingAlgorithmId.SHA384;
				case SignatureHashAlgorithm.SHA512: return HashingAlgorithmId.SHA512;
				default: return HashingAlgorithmId.None;
			}
		}

		private object[] Find()
		{
			foreach (object[] algorithm in Algorithms)
			{
				if ((string)algorithm[0] == Oid.Value)
					return algorithm;
			}
			return null;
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
				case 0:
					_oid = new ObjectIdentifierAsn1Type();
					return _oid;
				case 1:
					_parameters = new Asn1RawNode();
					return _parameters;
				default:
					return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (_oid == null)
				throw new CryptographicException("Algorithm identifier does not contain an algorithm.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			if (_parameters == null)
				writer.N(_oid);
			else
				writer.N(_oid, _parameters);
		}

		#endregion
	}
}
