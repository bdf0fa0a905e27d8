using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Xunit;

namespace DeviceTester.Tests
{
    // The TLS messages against openssl s_server (TLS 1.2, a self-signed RSA certificate), which a
    // test starts on a free loopback port; record protection with keys of the test's own.
    public class TlsTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own directory, which Dispose removes.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private Process server;
        private ClientHelloMessage clientHello;
        private byte[] received;

        public void Dispose()
        {
            if (server != null)
            {
                // The server is stopped and waited for before its working directory is deleted.
                server.Kill();
                server.WaitForExit();
                server.Dispose();
            }
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        private void Run(string commands)
        {
            // Commands are wrapped in double quotes, so they must not contain any. Stderr is
            // dropped, and the failure message is the command text.
            var start = new ProcessStartInfo("sh", "-c \"(" + commands + ") 2>/dev/null\"") { WorkingDirectory = dir, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, commands);
            }
        }

        private static byte[] Read(Stream stream, int count)
        {
            byte[] data = new byte[count];
            // Read may return fewer bytes than asked for, so it loops. Zero means the peer closed
            // before count bytes arrived.
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(data, done, count - done)) == 0)
                    throw new EndOfStreamException();
            return data;
        }

        // Starts s_server with a new certificate, sends a ClientHello offering the suite in a
        // record, and parses the server's handshake messages up to ServerHelloDone.
        private List<HandshakeMessage> Handshake(TlsCipherSuite suite)
        {
            Directory.CreateDirectory(dir);
            Run("openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout k.pem -out c.pem"
                + " && openssl x509 -in c.pem -outform DER -out c.der"
                + " && openssl genpkey -genparam -algorithm DH -pkeyopt group:ffdhe2048 -out dh.pem");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener only finds a free port and is stopped so that s_server can bind the
            // same one.
            listener.Stop();
            // SHA-1 signatures, which a ClientHello without extensions asks for, need level 0
            server = Process.Start(new ProcessStartInfo("openssl", "s_server -accept 127.0.0.1:" + port
                + " -cert c.pem -key k.pem -dhparam dh.pem -tls1_2 -cipher AES128-SHA:DHE-RSA-AES128-SHA:@SECLEVEL=0")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // s_server prints ACCEPT once it listens, so the client must not connect before then.
            // The loop starts from an empty line, and a null read means the server exited, which
            // fails the test.
            for (string line = ""; line != "ACCEPT"; line = server.StandardOutput.ReadLine())
                Assert.NotNull(line);

            using (var client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                clientHello = new ClientHelloMessage(TlsProtocol.TLS12, suite, null, -1);
                byte[] hello = clientHello.ToArray();
                // The 5-byte record header holds the content type, version 3.3 (TLS 1.2) and a
                // 16-bit big-endian length. A hello of 300 bytes gives 0x01, 0x2C.
                byte[] record = new byte[5 + hello.Length];
                record[0] = (byte)TlsContentType.Handshake;
                record[1] = 3;
                record[2] = 3;
                record[3] = (byte)(hello.Length >> 8);
                record[4] = (byte)hello.Length;
                hello.CopyTo(record, 5);
                stream.Write(record, 0, record.Length);

                var data = new MemoryStream();
                var messages = new List<HandshakeMessage>();
                int offset = 0;
                while (messages.Count == 0 || messages[messages.Count - 1].HandshakeType != TlsHandshakeType.ServerHelloDone)
                {
                    byte[] header = Read(stream, 5);
                    Assert.Equal((byte)TlsContentType.Handshake, header[0]);
                    data.Write(Read(stream, header[3] << 8 | header[4]), 0, header[3] << 8 | header[4]);
                    // All handshake bytes are kept, so tests can parse messages again at their
                    // offsets in this buffer.
                    received = data.ToArray();
                    // every whole message in what has come so far; one may span records
                    for (int count; offset + 4 <= received.Length
                        && offset + (count = 4 + (received[offset + 1] << 16 | received[offset + 2] << 8 | received[offset + 3])) <= received.Length; offset += count)
                        messages.Add(HandshakeMessage.Parse(received, offset, count, TlsProtocol.TLS12));
                }
                return messages;
            }
        }

        [Fact]
        public void ServerAnswersClientHelloWithHelloCertificateAndDone()
        {
            List<HandshakeMessage> messages = Handshake(TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA);
            // An RSA suite sends no ServerKeyExchange, so exactly three messages come before
            // ServerHelloDone.
            Assert.Equal(3, messages.Count);
            var hello = (ServerHelloMessage)messages[0];
            Assert.Equal((int)TlsProtocol.TLS12, hello.Version);
            Assert.Equal((int)TlsCipherSuiteId.RSA_WITH_AES_128_CBC_SHA, hello.CipherSuite);
            CertificateChain chain = ((CertificateMessage)messages[1]).BC;
            Assert.Equal(1, chain.Count);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "c.der")), chain[0].GetRawCertData());
            Assert.IsType<ServerHelloDoneHandshake>(messages[2]);

            // a message cut by one byte does not parse
            int helloLength = hello.Length;
            // Length includes the 4-byte header, since the next message starts at helloLength.
            Assert.Equal(TlsAlertDescription.DecodeError, Assert.Throws<TlsException>(() => HandshakeMessage.Parse(received, 0, helloLength - 1, TlsProtocol.TLS12)).Description);
            Assert.Equal(TlsAlertDescription.DecodeError, Assert.Throws<TlsException>(() => HandshakeMessage.Parse(received, helloLength, messages[1].Length - 1, TlsProtocol.TLS12)).Description);
        }

        [Fact]
        public void ServerKeyExchangeCarriesDheParametersSignedWithTheServerKey()
        {
            List<HandshakeMessage> messages = Handshake(TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA);
            var hello = (ServerHelloMessage)messages[0];
            Assert.Equal((int)TlsCipherSuiteId.DHE_RSA_WITH_AES_128_CBC_SHA, hello.CipherSuite);
            var exchange = (ServerKeyExchangeMessage)messages[2];
            // The ffdhe2048 group has a 2048-bit prime, which is 256 bytes, and generator 2.
            Assert.Equal(256, exchange.P.Length);
            Assert.Equal(new byte[] { 2 }, exchange.G);
            Assert.Equal(0x0201, exchange.SignatureAlgorithm); // SHA-1 with RSA
            // the signature covers both randoms, then p, g and Ys as sent
            var signed = new MemoryStream();
            signed.Write(clientHello.Random, 0, 32);
            signed.Write(hello.Random, 0, 32);
            foreach (byte[] value in new[] { exchange.P, exchange.G, exchange.Ys })
            {
                // Each value gets a 2-byte big-endian length prefix, as in the DH parameters sent.
                signed.WriteByte((byte)(value.Length >> 8));
                signed.WriteByte((byte)value.Length);
                signed.Write(value, 0, value.Length);
            }
            using (var certificate = new X509Certificate2(Path.Combine(dir, "c.der")))
                Assert.True(certificate.GetRSAPublicKey().VerifyData(signed.ToArray(), exchange.Signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            // ServerKeyExchange starts after ServerHello and Certificate, at the sum of their
            // lengths.
            Assert.Equal(TlsAlertDescription.DecodeError, Assert.Throws<TlsException>(() => HandshakeMessage.Parse(received, messages[0].Length + messages[1].Length, exchange.Length - 1, TlsProtocol.TLS12)).Description);
        }

        [Fact]
        public void DefaultVerifierRejectsTheSelfSignedChainAndAcceptAllTakesIt()
        {
            CertificateChain chain = ((CertificateMessage)Handshake(TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA)[1]).BC;
            var socket = new TlsSocket();
            // A self-signed certificate has no known issuer, so the default verifier cannot chain
            // it.
            Assert.Equal(TlsCertificateAcceptance.UnknownAuthority, CertificateVerifier.Default.Verify(socket, "localhost", chain));
            Assert.Equal(TlsCertificateAcceptance.Accept, CertificateVerifier.AcceptAll.Verify(socket, "localhost", chain));
        }

        // RSA_EXPORT_WITH_RC4_40_MD5 is 0x0003 on the wire; ClientKeyExchange reads from its index.
        [Fact]
        public void ClientHelloSendsSuiteCodesAndClientKeyExchangeReadsAtItsIndex()
        {
            var hello = new ClientHelloMessage(TlsProtocol.TLS12, TlsCipherSuite.RSA_EXPORT_WITH_RC4_40_MD5 | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA, null, -1);
            Assert.Equal(new byte[] { 0, 0x2F, 0, 3 }, hello.CipherSuites);
            var sent = new ClientKeyExchangeHandshake(0x0303, new byte[] { 1, 2, 3 }, null);
            // Writing at offset 3 checks that Write and the parsing constructor honour the offset.
            byte[] buffer = new byte[3 + sent.Length];
            sent.Write(buffer, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, new ClientKeyExchangeHandshake(buffer, 3, sent.Length).GetEncryptedSecret(0x0303));
        }

        // RSA key exchange: the client encrypts its pre-master secret with the server's public key,
        // the server decrypts it with its private key.
        [Fact]
        public void ClientKeyExchangeCarriesThePreMasterSecretToTheRsaKey()
        {
            using (var server = new AsymmetricKeyAlgorithm())
            using (var client = new AsymmetricKeyAlgorithm())
            {
                server.GenerateKey(AsymmetricKeyAlgorithmId.RSA, 1024);
                // The client holds only the public half, so only the server can decrypt.
                client.ImportKey(server.GetPublicKey());
                var sent = new ClientKeyExchangeHandshake(0x0303);
                sent.Encrypt(0x0303, client);
                byte[] buffer = new byte[sent.Length];
                sent.Write(buffer, 0);
                var received = new ClientKeyExchangeHandshake(buffer, 0, buffer.Length);
                received.Decrypt(0x0303, server);
                Assert.Equal(sent.PreMasterSecret, received.PreMasterSecret);
            }
        }

        /// <summary>
        /// Element 0 encrypts and element 1 decrypts with matching keys, so the pair only works in
        /// that order.
        /// </summary>
        private static RecordProtection[] Protections(bool blockCipher, TlsProtocol protocol)
        {
            // The key comes from a fixed seed and the IV is all zero, so both sides derive the
            // same state. The same key serves HMAC and cipher.
            byte[] key = new byte[16], iv = new byte[16];
            new Random(1).NextBytes(key);
            SymmetricAlgorithm cipher = SymmetricKeyAlgorithm.Create(blockCipher ? SymmetricKeyAlgorithmId.AES : SymmetricKeyAlgorithmId.ArcFour);
            // TLS records carry their own padding, which the protection adds, so the cipher must
            // not pad a second time.
            if (blockCipher)
                cipher.Padding = PaddingMode.None;
            var mac = new HashingAlgorithm(HashingAlgorithmId.SHA1) { KeyMode = HashingAlgorithmKeyMode.HMAC };
            mac.SetKey(key);
            return new RecordProtection[]
            {
                new EncryptingProtection(mac.CreateTransform(), cipher.CreateEncryptor(key, iv), blockCipher, protocol),
                new DecryptingProtection(mac.CreateTransform(), cipher.CreateDecryptor(key, iv), blockCipher, protocol)
            };
        }

        // An application-data record of the body, with room behind it for MAC, padding and IV.
        private static byte[] Record(byte[] body)
        {
            // There are 64 spare bytes. For AES under TLS 1.2 an 18-byte body grows to 16 (IV) +
            // 48 (body, 20-byte MAC, padding to a whole block) = 64.
            byte[] record = new byte[5 + body.Length + 64];
            // 23 is the application_data content type.
            record[0] = 23;
            record[1] = 3;
            record[2] = 3;
            record[3] = (byte)(body.Length >> 8);
            record[4] = (byte)body.Length;
            body.CopyTo(record, 5);
            return record;
        }

        [Theory]
        [InlineData(true, TlsProtocol.TLS12)] // AES-CBC with an explicit IV
        [InlineData(false, TlsProtocol.TLS10)] // RC4
        public void ProtectedRecordsUnprotectToTheirData(bool blockCipher, TlsProtocol protocol)
        {
            RecordProtection[] protections = Protections(blockCipher, protocol);
            byte[] body = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n");
            for (int i = 0; i < 2; i++) // the second needs the sequence numbers and cipher states in step
            {
                byte[] record = Record(body);
                // The length passed is header plus body. The result is the protected length, and
                // the header length field is rewritten.
                int length = protections[0].Process(record, 5 + body.Length);
                Assert.NotEqual(body, new ArraySegment<byte>(record, 5, body.Length));
                Assert.Equal(5 + body.Length, protections[1].Process(record, length));
                Assert.Equal(body, new ArraySegment<byte>(record, 5, body.Length));
                // Unprotecting restores the record length to that of the plain body.
                Assert.Equal(body.Length, record[3] << 8 | record[4]);
            }
        }

        [Fact]
        public void ChangedByteOrShortStreamRecordGivesBadRecordMac()
        {
            RecordProtection[] protections = Protections(true, TlsProtocol.TLS12);
            byte[] record = Record(Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n"));
            // 23 is the 5-byte header plus the 18-byte body.
            int length = protections[0].Process(record, 23);
            // Under TLS 1.2 the first 16 bytes after the header are the explicit IV, so this flips
            // a ciphertext bit, which must surface as a MAC failure.
            record[5 + 16] ^= 1; // the first block after the explicit IV
            Assert.Equal(TlsAlertDescription.BadRecordMac, Assert.Throws<TlsException>(() => protections[1].Process(record, length)).Description);

            // ten bytes, shorter than the 20-byte MAC of an RC4 record
            Assert.Equal(TlsAlertDescription.BadRecordMac, Assert.Throws<TlsException>(() => Protections(false, TlsProtocol.TLS10)[1].Process(Record(new byte[10]), 15)).Description);
        }
    }
}
