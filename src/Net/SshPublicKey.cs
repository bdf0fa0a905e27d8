/*
 * Parses a server host key blob into its algorithm name and big-integer fields, and checks SSH
 * signatures against it. The constructor keeps the blob for the fingerprint and copies, and lets
 * the algorithm name decide how many value fields follow: two for RSA, four for DSA, none for
 * anything else. Each value is stored with its leading zero bytes removed. VerifySignature
 * rebuilds a .NET RSA or DSA provider from those values, padding them back to the widths the
 * providers need.
 */
namespace Rebex.Net
{
	using System;
	using System.Security.Cryptography;
	using Rebex.Security.Certificates;

	/// <summary>
	/// A server's public key in the SSH wire format ("ssh-rsa" or "ssh-dss").
	/// </summary>
	public class SshPublicKey
	{
		private readonly byte[] blob;
		private readonly string algorithm;
		private readonly byte[][] values;

		public SshPublicKey(byte[] blob)
		{
			if (blob == null)
				throw new ArgumentNullException("blob");
			this.blob = blob;
			SshDataReader reader = new SshDataReader(blob, 0, blob.Length, EncodingTools.ASCII);
			this.algorithm = reader.Z();
			int count;
			switch (this.algorithm)
			{
				case "ssh-rsa": count = 2; break; // e, n
				case "ssh-dss": count = 4; break; // p, q, g, y
				// With no values stored, VerifySignature reaches its default case and returns
				// false for every signature.
				default: count = 0; break;
			}
			this.values = new byte[count][];
			// An SSH mpint whose top bit is set starts with an extra 00 byte; trimming turns 00 C3
			// .. into C3 .., the unsigned big-endian form that RSAParameters and DSAParameters
			// take.
			for (int i = 0; i < count; i++)
				this.values[i] = TrimZeros(reader.V());
		}

		/// <summary>
		/// The key's wire name, such as "ssh-rsa".
		/// </summary>
		public string KeyAlgorithmId
		{
			get { return this.algorithm; }
		}

		public SshFingerprint Fingerprint
		{
			get { return SshFingerprint.Compute(this.blob); }
		}

		public byte[] GetPublicKey()
		{
			// A copy is handed out, so a caller changing it cannot alter the blob the fingerprint
			// is computed from.
			return (byte[])this.blob.Clone();
		}

		/// <summary>
		/// Checks an SSH signature blob (name, then the signature) over data.
		/// </summary>
		public bool VerifySignature(byte[] data, byte[] signature, SignatureHashAlgorithm hashAlgorithm)
		{
			if (hashAlgorithm != SignatureHashAlgorithm.SHA1)
				throw new NotSupportedException("Only SHA-1 signatures are supported.");

			SshDataReader reader = new SshDataReader(signature, 0, signature.Length, EncodingTools.ASCII);
			// A signature for a different key type is refused before any provider sees it.
			if (reader.Z() != this.algorithm)
				return false;
			byte[] sig = reader.V();

			switch (this.algorithm)
			{
				case "ssh-rsa":
					using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
					{
						RSAParameters p = new RSAParameters();
						p.Exponent = this.values[0];
						p.Modulus = this.values[1];
						rsa.ImportParameters(p);
						// the signature may come shorter than the modulus: left-pad it
						if (sig.Length < p.Modulus.Length)
						{
							// Example: a 256-byte modulus and a 255-byte signature give one zero
							// byte in front of the signature.
							byte[] padded = new byte[p.Modulus.Length];
							Array.Copy(sig, 0, padded, padded.Length - sig.Length, sig.Length);
							sig = padded;
						}
						return rsa.VerifyData(data, new SHA1CryptoServiceProvider(), sig);
					}

				case "ssh-dss":
					using (DSACryptoServiceProvider dsa = new DSACryptoServiceProvider())
					{
						DSAParameters p = new DSAParameters();
						p.P = this.values[0];
						// Q is 160 bits, 20 bytes, for DSA with SHA-1; trimming may have shortened
						// it, so it is padded back, and G and Y are padded to the width of P.
						p.Q = LeftPad(this.values[1], 20);
						p.G = LeftPad(this.values[2], this.values[0].Length);
						p.Y = LeftPad(this.values[3], this.values[0].Length);
						dsa.ImportParameters(p);
						// The DSS signature is r and s of 20 bytes each (RFC 4253 section 6.6), so
						// any other length is rejected before the provider is asked.
						return sig.Length == 40 && dsa.VerifyData(data, sig);
					}

				default:
					return false;
			}
		}

		private static byte[] TrimZeros(byte[] value)
		{
			int i = 0;
			// The loop stops before the last byte, so an all-zero value keeps one byte: 00 00
			// becomes 00, never an empty array.
			while (i < value.Length - 1 && value[i] == 0)
				i++;
			if (i == 0)
				return value;
			byte[] result = new byte[value.Length - i];
			Array.Copy(value, i, result, 0, result.Length);
			return result;
		}

		private static byte[] LeftPad(byte[] value, int length)
		{
			// Longer values come back as they are; nothing is ever cut off.
			if (value.Length >= length)
				return value;
			byte[] result = new byte[length];
			Array.Copy(value, 0, result, length - value.Length, value.Length);
			return result;
		}
	}
}
