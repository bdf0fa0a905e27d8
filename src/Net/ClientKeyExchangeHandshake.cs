using System;
using Rebex.Helpers;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a Client "key exchange" message.
	/// </summary>
	internal class ClientKeyExchangeHandshake : HandshakeMessage
	{
		/// <summary>
		/// Null for a received message until Decrypt runs; ClientVersion and PreMasterSecret read
		/// it.
		/// </summary>
		private byte[] decryptedContent;
		/// <summary>
		/// Null after the version-only constructor until Encrypt runs, so Length and Write need
		/// Encrypt first.
		/// </summary>
		private byte[] encryptedContent;
		private int version;

		/// <summary>
		/// Initializes a new instance of the ClientKeyExchangeHandshake class from received data.
		/// </summary>
		/// <param name="buffer">Buffer containing the message.</param>
		/// <param name="index">Start index in buffer.</param>
		/// <param name="length">Length of the message, including header.</param>
		public ClientKeyExchangeHandshake(byte[] buffer, int index, int length)
			: base(TlsHandshakeType.ClientKeyExchange)
		{
			// Everything after the four-byte header is kept as received, including any TLS length
			// prefix, which GetEncryptedSecret checks later.
			this.encryptedContent = new byte[length - 4];
			Array.Copy(buffer, index + 4, this.encryptedContent, 0, length - 4);
		}

		/// <summary>
		/// Initializes a new instance with a freshly generated pre-master secret.
		/// </summary>
		/// <param name="version">Client protocol version stored in the first two bytes of the secret.</param>
		public ClientKeyExchangeHandshake(int version)
			: base(TlsHandshakeType.ClientKeyExchange)
		{
			this.version = version;
			// A 48-byte secret: two version bytes, then 46 random bytes. For example, version
			// 0x0303 gives leading bytes 0x03, 0x03.
			this.decryptedContent = new byte[48];
			CryptoHelper.GetRandomBytes(this.decryptedContent, 2, 46);
			this.decryptedContent[0] = (byte)(version >> 8 & 0xff);
			this.decryptedContent[1] = (byte)(version & 0xff);
		}

		/// <summary>
		/// Initializes a new instance with already known encrypted and decrypted content.
		/// </summary>
		public ClientKeyExchangeHandshake(int protocolVersion, byte[] encPreMasterSecret, byte[] preMasterSecret)
			: base(TlsHandshakeType.ClientKeyExchange)
		{
			SetEncryptedContent(protocolVersion, encPreMasterSecret);
			// Stored by reference, so later changes by the caller show through PreMasterSecret.
			this.decryptedContent = preMasterSecret;
		}

		/// <summary>
		/// Total expected length (in bytes) including header.
		/// </summary>
		public override int Length { get { return this.encryptedContent.Length + 4; } }

		/// <summary>
		/// Writes message to buffer.
		/// </summary>
		/// <param name="buffer">Byte array (buffer) in which message should be stored.</param>
		/// <param name="index">Start index.</param>
		public override void Write(byte[] buffer, int index)
		{
			base.Write(buffer, index);
			this.encryptedContent.CopyTo(buffer, index + 4);
		}

		/// <summary>
		/// Client version taken from the first two bytes of the pre-master secret.
		/// </summary>
		public int ClientVersion { get { return (this.decryptedContent[0] << 8) + this.decryptedContent[1]; } }

		/// <summary>
		/// Returns the encrypted pre-master secret in TLS 1.0 format.
		/// </summary>
		public byte[] GetEncryptedSecret()
		{
			// Uses the TLS 1.0 layout, which expects the two-byte length prefix.
			return GetEncryptedSecret(0x0301);
		}

		/// <summary>
		/// The pre-master secret.
		/// </summary>
		public byte[] PreMasterSecret { get { return this.decryptedContent; } }

		private void SetEncryptedContent(int protocolVersion, byte[] encPreMasterSecret)
		{
			// 0x0300 is the only version without a length prefix.
			if (protocolVersion == 0x0300)
			{
				// SSL 3.0 sends the encrypted value as it is
				this.encryptedContent = encPreMasterSecret;
				return;
			}

			// TLS adds encrypted value length (2 bytes)
			this.encryptedContent = new byte[encPreMasterSecret.Length + 2];
			// Big-endian length: a 256-byte value gives prefix 0x01, 0x00 and 258 bytes of
			// content.
			this.encryptedContent[0] = (byte)(encPreMasterSecret.Length >> 8);
			this.encryptedContent[1] = (byte)(encPreMasterSecret.Length & 0xff);
			encPreMasterSecret.CopyTo(this.encryptedContent, 2);
		}

		/// <summary>
		/// Encrypts the pre-master secret on the client side.
		/// </summary>
		/// <param name="protocolVersion">Negotiated protocol version.</param>
		/// <param name="algorithm">Algorithm used to encrypt the pre-master secret.</param>
		public void Encrypt(int protocolVersion, AsymmetricKeyAlgorithm algorithm)
		{
			// The whole 48-byte secret, version bytes included, is encrypted.
			var encryptedKeyExchange = algorithm.Encrypt(this.decryptedContent);
			SetEncryptedContent(protocolVersion, encryptedKeyExchange);
		}

		/// <summary>
		/// Returns the encrypted pre-master secret without the length prefix.
		/// </summary>
		/// <param name="protocolVersion">Negotiated protocol version.</param>
		public byte[] GetEncryptedSecret(int protocolVersion)
		{
			if (protocolVersion == 0x0300)
				return this.encryptedContent;

			// The prefix must match the remaining bytes exactly. For example, 258 bytes need
			// prefix 0x0100 (256). Fewer than 3 bytes cannot hold a prefix and a value.
			if (this.encryptedContent.Length < 3 || this.encryptedContent[0] * 256 + this.encryptedContent[1] + 2 != this.encryptedContent.Length)
				throw new TlsException(TlsAlertDescription.DecodeError, string.Format("Invalid {0} message.", "ClientKeyExchange"));

			byte[] encrypted = new byte[this.encryptedContent.Length - 2];
			Array.Copy(this.encryptedContent, 2, encrypted, 0, encrypted.Length);
			return encrypted;
		}

		/// <summary>
		/// Decrypts the pre-master secret on the server side.
		/// </summary>
		public void Decrypt(int protocolVersion, AsymmetricKeyAlgorithm algorithm)
		{
			// A malformed length prefix throws DecodeError before any decryption is attempted.
			byte[] encrypted = GetEncryptedSecret(protocolVersion);
			this.decryptedContent = algorithm.Decrypt(encrypted);
		}

		/// <summary>
		/// Decrypts the pre-master secret on the server side using the certificate's private key.
		/// </summary>
		public void Decrypt(int protocolVersion, Certificate certificate)
		{
			byte[] encrypted = GetEncryptedSecret(protocolVersion);
			this.decryptedContent = certificate.Decrypt(encrypted, true);
		}
	}
}
