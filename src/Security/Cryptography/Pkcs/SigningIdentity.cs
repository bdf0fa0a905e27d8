/*
 * Pairs an AlgorithmIdentifier, built from a signature hash algorithm and a key algorithm, with a
 * signer. The signer is either a Certificate or an AsymmetricKeyAlgorithm, which is passed in or
 * newly generated. Every public constructor chains to the private one, so the identifier exists
 * before the signer is stored. Sign passes HL() and the data to HashingAlgorithm.ComputeHash. It
 * then signs that hash through the certificate when one is set, and otherwise through the key.
 */
using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	///<summary> Intended for signing necessity. </summary>
	///<remarks> <para> If certificate is not null, uses its private key. In the other case presupposes, that
	///          privateKeyReference is not null and uses it. </para></remarks>
	internal class SigningIdentity
	{
		private readonly Certificate certificate;
		private readonly AsymmetricKeyAlgorithm privateKeyReference;
		private readonly AlgorithmIdentifier algorithmIdentifier;

		private SigningIdentity(SignatureHashAlgorithm signatureAlgorithm, KeyAlgorithm keyAlgorithm)
		{
			this.algorithmIdentifier = AlgorithmIdentifier.CL(signatureAlgorithm, keyAlgorithm);
		}

		public SigningIdentity(SignatureHashAlgorithm signatureAlgorithm, AsymmetricKeyAlgorithm key)
			: this(signatureAlgorithm, Key(key))
		{
			this.privateKeyReference = key;
		}

		public SigningIdentity(SignatureHashAlgorithm signatureAlgorithm, Certificate certificate)
			: this(signatureAlgorithm, certificate.KeyAlgorithm)
		{
			this.certificate = certificate;
		}

		public SigningIdentity(SignatureHashAlgorithm signatureAlgorithm, KeyAlgorithm keyAlgorithm, int keySize)
			: this(signatureAlgorithm, keyAlgorithm)
		{
			this.privateKeyReference = new AsymmetricKeyAlgorithm();
			AsymmetricKeyAlgorithmId asym;
			// Only RSA and DSA can be generated; any other value throws here, after the identifier
			// has already been built.
			switch (keyAlgorithm)
			{
				case KeyAlgorithm.RSA:
					asym = AsymmetricKeyAlgorithmId.RSA;
					break;
				case KeyAlgorithm.DSA:
					asym = AsymmetricKeyAlgorithmId.DSA;
					break;
				default:
					throw ExceptionTools.CreateArgumentOutOfRangeException("keyAlgorithm", keyAlgorithm, "Unsupported key algorithm.");
			}

			// keySize is passed to GenerateKey without any check in this class.
			this.privateKeyReference.GenerateKey(asym, keySize);
		}

		public AlgorithmIdentifier AlgorithmIdentifier { get { return this.algorithmIdentifier; } }

		/// <summary>
		/// This maps the key's AsymmetricKeyAlgorithmId to the matching KeyAlgorithm so the chained
		/// constructor can build the identifier.
		/// </summary>
		private static KeyAlgorithm Key(AsymmetricKeyAlgorithm key)
		{
			if (key == null)
				throw new System.ArgumentNullException("key");
			switch (key.Algorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA:
					return KeyAlgorithm.RSA;
				case AsymmetricKeyAlgorithmId.DSA:
					return KeyAlgorithm.DSA;
				default:
					throw ExceptionTools.CreateArgumentOutOfRangeException("keyAlgorithm", key.Algorithm, "Unsupported key algorithm.");
			}
		}

		/// <summary>
		/// This and GetPublicKey read only privateKeyReference; the certificate is never consulted.
		/// </summary>
		public PrivateKeyInfo GetPrivateKey()
		{
			return this.privateKeyReference.GetPrivateKey();
		}

		public PublicKeyInfo GetPublicKey()
		{
			return this.privateKeyReference.GetPublicKey();
		}

		public byte[] Sign(byte[] data)
		{
			byte[] dataHash = HashingAlgorithm.ComputeHash(this.algorithmIdentifier.HL(), data);
			SignatureHashAlgorithm signatureAlgorithm = this.algorithmIdentifier.EL();
			// When both are present, the certificate is used instead of privateKeyReference.
			if (this.certificate != null)
				return this.certificate.SignHash(dataHash, signatureAlgorithm, true);
			return this.privateKeyReference.SignHash(dataHash, signatureAlgorithm);
		}
	}
}
