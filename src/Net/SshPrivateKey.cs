namespace Rebex.Net
{
	using System;
	using System.IO;
	using System.Security.Cryptography;
	using Rebex.Security.Cryptography;
	using Rebex.Security.Cryptography.Pkcs;

	/// <summary>
	/// A user's private key for public key authentication, over a .NET RSA or DSA key.
	/// </summary>
	public class SshPrivateKey
	{
		private readonly AsymmetricAlgorithm key;

		internal SshPrivateKey(AsymmetricAlgorithm key)
		{
			if (!(key is RSA) && !(key is DSA))
				throw new ArgumentException("Only RSA and DSA keys are supported.", "key");
			this.key = key;
		}

		/// <summary>
		/// Loads an RSA or DSA key file in one of the formats of <see cref="SshPrivateKeyFormat"/>,
		/// found from its contents: PEM or DER (PKCS #1, DSA, PKCS #8 plain or encrypted), PuTTY
		/// .ppk or OpenSSH (without a passphrase). The password decrypts an encrypted key; it may be
		/// null for others.
		/// </summary>
		/// <exception cref="CryptographicException">The file is no supported key, or the password
		/// does not decrypt it.</exception>
		public SshPrivateKey(string path, string password)
			: this(Load(path, password))
		{
		}

		private static AsymmetricAlgorithm Load(string path, string password)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			AsymmetricKeyAlgorithm algorithm = new AsymmetricKeyAlgorithm();
			algorithm.ImportKey(PrivateKeyInfo.Load(File.ReadAllBytes(path), password));
			return algorithm.Key;
		}

		/// <summary>
		/// The key's wire name: "ssh-rsa" or "ssh-dss".
		/// </summary>
		internal string KeyAlgorithmId
		{
			get { return this.key is RSA ? "ssh-rsa" : "ssh-dss"; }
		}

		/// <summary>
		/// The public key blob (RFC 4253 section 6.6).
		/// </summary>
		internal byte[] GetPublicKey()
		{
			MemoryStream blob = new MemoryStream();
			WriteString(blob, System.Text.Encoding.ASCII.GetBytes(KeyAlgorithmId));
			RSA rsa = this.key as RSA;
			if (rsa != null)
			{
				RSAParameters p = rsa.ExportParameters(false);
				WriteMpint(blob, p.Exponent);
				WriteMpint(blob, p.Modulus);
			}
			else
			{
				DSAParameters p = ((DSA)this.key).ExportParameters(false);
				WriteMpint(blob, p.P);
				WriteMpint(blob, p.Q);
				WriteMpint(blob, p.G);
				WriteMpint(blob, p.Y);
			}
			return blob.ToArray();
		}

		/// <summary>
		/// Signs data with SHA-1 and returns the signature blob (name, then the signature).
		/// </summary>
		internal byte[] CreateSignature(byte[] data)
		{
			byte[] hash = SHA1.Create().ComputeHash(data);
			byte[] signature;
			RSA rsa = this.key as RSA;
			if (rsa != null)
			{
				RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(rsa);
				formatter.SetHashAlgorithm("SHA1");
				signature = formatter.CreateSignature(hash);
			}
			else
			{
				signature = ((DSA)this.key).CreateSignature(hash);
			}
			MemoryStream blob = new MemoryStream();
			WriteString(blob, System.Text.Encoding.ASCII.GetBytes(KeyAlgorithmId));
			WriteString(blob, signature);
			return blob.ToArray();
		}

		private static void WriteString(MemoryStream stream, byte[] data)
		{
			stream.WriteByte((byte)(data.Length >> 24));
			stream.WriteByte((byte)(data.Length >> 16));
			stream.WriteByte((byte)(data.Length >> 8));
			stream.WriteByte((byte)data.Length);
			stream.Write(data, 0, data.Length);
		}

		private static void WriteMpint(MemoryStream stream, byte[] value)
		{
			int start = 0;
			while (start < value.Length && value[start] == 0)
				start++;
			bool pad = start < value.Length && value[start] >= 0x80;
			byte[] data = new byte[value.Length - start + (pad ? 1 : 0)];
			Array.Copy(value, start, data, pad ? 1 : 0, value.Length - start);
			WriteString(stream, data);
		}
	}
}
