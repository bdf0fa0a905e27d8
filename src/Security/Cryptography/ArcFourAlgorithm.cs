using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// The ArcFour (RC4) stream cipher, served by BouncyCastle behind the framework's
	/// SymmetricAlgorithm. It has no IV and no mode; encryption and decryption are the same.
	/// </summary>
	internal class ArcFourAlgorithm : SymmetricAlgorithm
	{
		public ArcFourAlgorithm()
		{
			BlockSizeValue = 8;
			FeedbackSizeValue = 8;
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(8, 8, 0) };
			LegalKeySizesValue = new KeySizes[] { new KeySizes(40, 2048, 8) };
			KeySizeValue = 128;
			ModeValue = CipherMode.ECB;
			PaddingValue = PaddingMode.None;
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			RC4Engine engine = new RC4Engine();
			engine.Init(true, new KeyParameter(rgbKey));
			return new StreamCipherTransform(engine);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			RC4Engine engine = new RC4Engine();
			engine.Init(false, new KeyParameter(rgbKey));
			return new StreamCipherTransform(engine);
		}

		public override void GenerateKey()
		{
			KeyValue = new byte[KeySizeValue / 8];
			CryptoHelper.GetRandomBytes(KeyValue, 0, KeyValue.Length);
		}

		public override void GenerateIV()
		{
			// The cipher takes no IV; the one byte only satisfies the framework's block size.
			IVValue = new byte[1];
		}
	}
}
