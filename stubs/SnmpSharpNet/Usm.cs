// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the SNMPv3 user-based security
// model's keys, digests and ciphers (RFC 3414: key localization, HMAC-MD5-96, HMAC-SHA-96, DES-CBC;
// RFC 3826: AES-128-CFB; AES-192/256 keys extended by hashing the localized key, 3DES-EDE-CBC keys by
// localizing the key again from itself), all on .NET's own cryptography.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace SnmpSharpNet
{
    internal static class Usm
    {
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        private static int desSalt = Environment.TickCount;

        private static HashAlgorithm Hash(AuthenticationDigests auth)
        {
            return auth == AuthenticationDigests.MD5 ? (HashAlgorithm)MD5.Create() : SHA1.Create();
        }

        /// <summary>The password stretched to one megabyte and hashed, then hashed again between the engine id.</summary>
        public static byte[] LocalizedKey(AuthenticationDigests auth, byte[] password, byte[] engineId)
        {
            if (password.Length == 0)
                throw new ArgumentException("Empty SNMPv3 secret");
            using (HashAlgorithm hash = Hash(auth))
            {
                var stretched = new byte[1048576];
                for (int i = 0; i < stretched.Length; i++)
                    stretched[i] = password[i % password.Length];
                byte[] key = hash.ComputeHash(stretched);
                return hash.ComputeHash(key.Concat(engineId).Concat(key).ToArray());
            }
        }

        /// <summary>The first 12 bytes of the message's HMAC.</summary>
        public static byte[] Digest(SecureAgentParameters p, byte[] engineId, byte[] message)
        {
            byte[] key = LocalizedKey(p.Authentication, p.AuthenticationSecret.ToArray(), engineId);
            using (HMAC hmac = p.Authentication == AuthenticationDigests.MD5 ? (HMAC)new HMACMD5(key) : new HMACSHA1(key))
                return hmac.ComputeHash(message).Take(12).ToArray();
        }

        /// <summary>The localized privacy key, extended to the length the protocol needs (key and pre-IV for DES and 3DES).</summary>
        private static byte[] PrivacyKey(SecureAgentParameters p, byte[] engineId)
        {
            byte[] key = LocalizedKey(p.Authentication, p.PrivacySecret.ToArray(), engineId);
            int needed = p.Privacy == PrivacyProtocols.AES192 ? 24 : p.Privacy == PrivacyProtocols.AES256 || p.Privacy == PrivacyProtocols.TripleDES ? 32 : 16;
            while (key.Length < needed)
            {
                byte[] more;
                if (p.Privacy == PrivacyProtocols.TripleDES)
                    more = LocalizedKey(p.Authentication, key, engineId);
                else
                    using (HashAlgorithm hash = Hash(p.Authentication))
                        more = hash.ComputeHash(key);
                key = key.Concat(more).ToArray();
            }
            return key.Take(needed).ToArray();
        }

        private static bool IsAes(PrivacyProtocols privacy)
        {
            return privacy == PrivacyProtocols.AES128 || privacy == PrivacyProtocols.AES192 || privacy == PrivacyProtocols.AES256;
        }

        private static byte[] BigEndian(int v)
        {
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        public static byte[] Encrypt(SecureAgentParameters p, byte[] plain, int boots, int time, out byte[] salt)
        {
            byte[] key = PrivacyKey(p, p.EngineId);
            if (IsAes(p.Privacy))
            {
                salt = new byte[8];
                random.GetBytes(salt);
                return AesCfb(key, BigEndian(boots).Concat(BigEndian(time)).Concat(salt).ToArray(), plain, true);
            }
            salt = BigEndian(boots).Concat(BigEndian(System.Threading.Interlocked.Increment(ref desSalt))).ToArray();
            var padded = new byte[(plain.Length + 7) / 8 * 8];
            Array.Copy(plain, padded, plain.Length);
            using (SymmetricAlgorithm cipher = CbcCipher(p.Privacy, key, salt))
            using (ICryptoTransform t = cipher.CreateEncryptor())
                return t.TransformFinalBlock(padded, 0, padded.Length);
        }

        public static byte[] Decrypt(SecureAgentParameters p, byte[] engineId, byte[] encrypted, int boots, int time, byte[] salt)
        {
            byte[] key = PrivacyKey(p, engineId);
            if (IsAes(p.Privacy))
                return AesCfb(key, BigEndian(boots).Concat(BigEndian(time)).Concat(salt).ToArray(), encrypted, false);
            using (SymmetricAlgorithm cipher = CbcCipher(p.Privacy, key, salt))
            using (ICryptoTransform t = cipher.CreateDecryptor())
                return t.TransformFinalBlock(encrypted, 0, encrypted.Length);
        }

        /// <summary>DES or 3DES in CBC mode: the key's last 8 bytes are the pre-IV, XORed with the salt.</summary>
        private static SymmetricAlgorithm CbcCipher(PrivacyProtocols privacy, byte[] key, byte[] salt)
        {
            SymmetricAlgorithm cipher = privacy == PrivacyProtocols.TripleDES ? (SymmetricAlgorithm)TripleDES.Create() : DES.Create();
            int keyLength = key.Length - 8;
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.None;
            cipher.Key = key.Take(keyLength).ToArray();
            cipher.IV = key.Skip(keyLength).Select((b, i) => (byte)(b ^ salt[i])).ToArray();
            return cipher;
        }

        /// <summary>AES in 128-bit cipher feedback mode, built on the block cipher; no padding.</summary>
        private static byte[] AesCfb(byte[] key, byte[] iv, byte[] input, bool encrypt)
        {
            var output = new byte[input.Length];
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                using (ICryptoTransform block = aes.CreateEncryptor())
                {
                    byte[] feedback = iv;
                    var stream = new byte[16];
                    for (int i = 0; i < input.Length; i += 16)
                    {
                        block.TransformBlock(feedback, 0, 16, stream, 0);
                        int n = Math.Min(16, input.Length - i);
                        for (int j = 0; j < n; j++)
                            output[i + j] = (byte)(input[i + j] ^ stream[j]);
                        if (n == 16)
                            feedback = (encrypt ? output : input).Skip(i).Take(16).ToArray();
                    }
                }
            }
            return output;
        }
    }
}
