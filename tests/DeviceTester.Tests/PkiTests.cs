/*
 * Checks the Rebex PKI classes against openssl. Each test has openssl make keys, certificates,
 * requests, CRLs or CMS messages in a fresh temporary directory. The test then parses them,
 * compares exact DER bytes both ways, or hands bytes made here back to openssl to verify. Openssl
 * runs one shell command line in that directory and fails the test on a non-zero exit, while
 * MakeCertificate and MakeIssuedCertificate build the shared fixtures. Extension cuts single
 * extensions out of a certificate using openssl's asn1parse dump. Two tests add a certificate to a
 * current-user store and remove it again in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Rebex;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Xunit;

namespace DeviceTester.Tests
{
    public class PkiTests : IDisposable
    {
        /// <summary>
        /// A fresh directory name per instance; xUnit builds a new instance for each test, so tests
        /// never see each other's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public PkiTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Deletes recursively, taking every file openssl wrote with it.
            Directory.Delete(dir, true);
        }

        private string Openssl(string commands)
        {
            // The commands run in a subshell so the stderr of the whole chain is dropped at once,
            // and the exit status checked below is that of the chain's last command, or of a
            // pipe's last stage. The commands must not contain double quotes, as they sit inside
            // the quoted -c argument.
            var start = new ProcessStartInfo("sh", "-c \"(" + commands + ") 2>/dev/null\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Reading all of stdout before WaitForExit keeps a full pipe from blocking openssl
                // while this waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The command text is the failure message, so a failing step shows which command
                // line broke.
                Assert.True(process.ExitCode == 0, commands);
                return output;
            }
        }

        private byte[] Read(string file)
        {
            return File.ReadAllBytes(Path.Combine(dir, file));
        }

        // A certificate made by openssl, and the encoded extensions in it by their asn1parse title:
        // the SEQUENCE on the line before the title's OBJECT.
        private byte[] certificate;
        private string[] structure;

        private void MakeCertificate()
        {
            // A self-signed one-day RSA certificate with four extensions is saved as c.der, and
            // only key usage is made critical. The same command line appends asn1parse's dump,
            // whose lines become structure for Extension to search.
            structure = Openssl("openssl req -x509 -newkey rsa:1024 -nodes -days 1 -subj /O=Org/CN=name -keyout k.pem -outform DER -out c.der"
                + " -addext keyUsage=critical,digitalSignature,keyEncipherment -addext extendedKeyUsage=serverAuth,clientAuth"
                + " -addext subjectAltName=DNS:a.example,DNS:b.example"
                + " -addext crlDistributionPoints=URI:http://a.example/1.crl,URI:http://b.example/2.crl"
                + " && openssl asn1parse -inform DER -in c.der").Split('\n');
            certificate = Read("c.der");
        }

        private byte[] Extension(string title)
        {
            // asn1parse prints an OBJECT's text after a colon, so a title such as X509v3 Key Usage
            // matches the end of its line. A title that is not found gives -1, and the index below
            // then throws.
            int line = Array.FindIndex(structure, l => l.EndsWith(":" + title));
            // The SEQUENCE line before it gives the offset, header length hl and content length l.
            // For a line like 412:d=4 hl=2 l= 14, the copy takes 16 bytes from offset 412: the
            // whole extension with its header.
            Match header = Regex.Match(structure[line - 1], @"(\d+):d=\d+\s+hl=\s*(\d+)\s+l=\s*(\d+)");
            byte[] result = new byte[int.Parse(header.Groups[2].Value) + int.Parse(header.Groups[3].Value)];
            Array.Copy(certificate, int.Parse(header.Groups[1].Value), result, 0, result.Length);
            return result;
        }

        private static CertificateExtension ParseExtension(byte[] der)
        {
            // Takes a full extension encoding as cut out by Extension, OID and criticality
            // included, and hands it to BerReader.T.
            var extension = new CertificateExtension();
            BerReader.T(extension, der);
            return extension;
        }

        [Fact]
        public void OpensslKeysParseIntoBlobsThatSignAndEncodeAsBefore()
        {
            // Makes a traditional RSA key and a DSA key with a 1024-bit p and a 160-bit q, both as
            // DER. The DSA key is made in two steps, parameters first.
            Openssl("openssl genrsa -traditional 1024 | openssl rsa -traditional -outform DER -out rsa.der"
                + " && openssl genpkey -genparam -algorithm DSA -pkeyopt dsa_paramgen_bits:1024 -pkeyopt dsa_paramgen_q_bits:160 -out p.pem"
                + " && openssl dsaparam -in p.pem -genkey | openssl dsa -outform DER -out dsa.der");
            byte[] data = Encoding.ASCII.GetBytes("signed text");

            byte[] rsaDer = Read("rsa.der");
            var rsaBlob = new RsaPrivateKeyBlob();
            BerReader.T(rsaBlob, rsaDer);
            // Writing the parsed blob must reproduce openssl's bytes exactly, not just an
            // equivalent encoding.
            Assert.Equal(rsaDer, DerWriter.W(rsaBlob));
            RSAParameters rsaKey = rsaBlob.GetKey();
            using (var signer = new RSACryptoServiceProvider())
            using (var verifier = new RSACryptoServiceProvider())
            {
                signer.ImportParameters(rsaKey);
                // The verifier gets only the modulus and exponent, so a pass shows that the
                // private parts from GetKey sign for that public key.
                verifier.ImportParameters(new RSAParameters { Modulus = rsaKey.Modulus, Exponent = rsaKey.Exponent });
                Assert.True(verifier.VerifyData(data, "SHA256", signer.SignData(data, "SHA256")));
            }

            byte[] dsaDer = Read("dsa.der");
            var dsaBlob = new DssPrivateKeyBlob();
            BerReader.T(dsaBlob, dsaDer);
            Assert.Equal(dsaDer, DerWriter.W(dsaBlob));
            DSAParameters dsaKey = dsaBlob.GetKey();
            using (var signer = new DSACryptoServiceProvider())
            using (var verifier = new DSACryptoServiceProvider())
            {
                signer.ImportParameters(dsaKey);
                // Same check for DSA: verification uses only P, Q, G and the public Y.
                verifier.ImportParameters(new DSAParameters { P = dsaKey.P, Q = dsaKey.Q, G = dsaKey.G, Y = dsaKey.Y });
                Assert.True(verifier.VerifyData(data, signer.SignData(data)));
            }
        }

        [Fact]
        public void ExtensionsEncodeAsOpensslsAndParseBack()
        {
            // The names, usages and expected bytes below all mirror the -addext options in
            // MakeCertificate.
            MakeCertificate();
            var names = new IA5StringCollection();
            names.Add("a.example", GeneralNameType.B);
            names.Add("b.example", GeneralNameType.B);
            // The standard OIDs of serverAuth and clientAuth, in the order openssl wrote them.
            string[] usages = { "1.3.6.1.5.5.7.3.1", "1.3.6.1.5.5.7.3.2" };

            // Whole extensions, header included, must match openssl byte for byte. So the key
            // usage extension built here must come out critical like openssl's, and the other two
            // non-critical.
            Assert.Equal(Extension("X509v3 Key Usage"), DerWriter.W(CertificateExtension.KeyUsage(KeyUses.DigitalSignature | KeyUses.KeyEncipherment)));
            Assert.Equal(Extension("X509v3 Extended Key Usage"), DerWriter.W(CertificateExtension.EnhancedKeyUsage(false, usages)));
            Assert.Equal(Extension("X509v3 Subject Alternative Name"), DerWriter.W(new CertificateExtension("2.5.29.17", false, DerWriter.W(names))));

            CertificateExtension keyUsage = ParseExtension(Extension("X509v3 Key Usage"));
            var bits = new Asn1BitString();
            BerReader.T(bits, keyUsage.Value);
            // The test expects the first content byte of the key usage bit string to equal the
            // KeyUses flags taken as an int.
            Assert.Equal(new object[] { "2.5.29.15", true, (int)(KeyUses.DigitalSignature | KeyUses.KeyEncipherment) }, new object[] { keyUsage.Oid, keyUsage.Critical, (int)bits.Contents[0] });
            // the same content in two chunks, the first holding only the unused-bits byte
            var chunked = new Asn1BitString();
            chunked.UH(Asn1Type.BitString, false, 0);
            // Offset 2 skips the tag and one-byte length of keyUsage.Value, leaving the
            // unused-bits byte; from offset 3 on is the bit content.
            chunked.WH(keyUsage.Value, 2, 1);
            chunked.WH(keyUsage.Value, 3, keyUsage.Value.Length - 3);
            chunked.XH();
            // Both routes must agree on the unused bits and the content.
            Assert.Equal(new object[] { bits.UnusedBits, bits.Contents }, new object[] { chunked.UnusedBits, chunked.Contents });
            var parsedUsages = new ObjectIdentifierCollection();
            // Only the extension's inner value is parsed here, not the whole extension.
            BerReader.T(parsedUsages, ParseExtension(Extension("X509v3 Extended Key Usage")).Value);
            Assert.Equal(usages, new[] { parsedUsages[0].Value, parsedUsages[1].Value });
            var parsedNames = new IA5StringCollection();
            BerReader.T(parsedNames, ParseExtension(Extension("X509v3 Subject Alternative Name")).Value);
            // Names are added and read back with the same GeneralNameType.B.
            Assert.Equal(new[] { "a.example", "b.example" }, parsedNames.GetValues(GeneralNameType.B));
        }

        [Fact]
        public void CrlDistributionPointsKeepTheirUrls()
        {
            MakeCertificate();
            string[] urls = { "http://a.example/1.crl", "http://b.example/2.crl" };
            // A single point must hand its URL back unchanged.
            Assert.Equal(urls[0], new CrlDistributionPoint(urls[0]).Url);

            var points = new CrlDistributionPointCollection();
            points.Add(new CrlDistributionPoint(urls[0]));
            points.Add(new CrlDistributionPoint(urls[1]));
            byte[] encoded = DerWriter.W(points);
            // The collection is compared with the extension's inner value, without the OID and
            // criticality around it.
            Assert.Equal(ParseExtension(Extension("X509v3 CRL Distribution Points")).Value, encoded);
            var parsed = new CrlDistributionPointCollection();
            BerReader.T(parsed, encoded);
            Assert.Equal(urls, new[] { parsed[0].Url, parsed[1].Url });

            // A parsed point without a name encodes again.
            byte[] nameless = { 0x30, 0x02, 0x30, 0x00 };
            // A new collection is assigned to parsed, and re-encoding it must give back the input
            // bytes exactly.
            BerReader.T(parsed = new CrlDistributionPointCollection(), nameless);
            Assert.Equal(nameless, DerWriter.W(parsed));
        }

        [Fact]
        public void SubjectOfAnOpensslCertificatePrintsLastNameFirst()
        {
            MakeCertificate();
            // openssl was given O first and CN last; the printed form lists them the other way
            // round.
            Assert.Equal("CN=name, O=Org", X509CertificateHelper.SubjectOf(new X509Certificate2(certificate)).ToString());
        }

        [Theory]
        [InlineData(AsymmetricKeyAlgorithmId.RSA, 2048, SignatureHashAlgorithm.SHA256)]
        [InlineData(AsymmetricKeyAlgorithmId.DSA, 1024, SignatureHashAlgorithm.SHA1)]
        public void RequestMadeHerePassesOpensslVerify(AsymmetricKeyAlgorithmId algorithm, int bits, SignatureHashAlgorithm hash)
        {
            MakeCertificate();
            using (var key = new AsymmetricKeyAlgorithm())
            {
                key.GenerateKey(algorithm, bits);
                // The request reuses the subject parsed from the openssl certificate, with a key
                // made here. The two cases are RSA 2048 with SHA-256 and DSA 1024 with SHA-1.
                var request = new CertificationRequest(X509CertificateHelper.SubjectOf(new X509Certificate2(certificate)), key.GetPublicKey());
                request.Sign(key.GetPrivateKey(), hash);
                File.WriteAllBytes(Path.Combine(dir, "r.pem"), request.Encode(CertificateFormat.Base64Der));
            }
            // Openssl asserts a zero exit; the text must also show the subject and request version
            // 1 (0x0).
            string text = Openssl("openssl req -verify -noout -subject -text -in r.pem");
            Assert.Contains("CN = name", text);
            Assert.Contains("Version: 1 (0x0)", text);
        }

        [Fact]
        public void DsaSignatureIntegersAreWrittenInTheirMinimalForm()
        {
            // r starts 00 10, so its leading zero goes; s starts 9A, so it gets a zero in front
            byte[] raw = new byte[40];
            raw[1] = 0x10;
            raw[20] = 0x9A;
            // raw is r then s, 20 bytes each. The expected SEQUENCE holds 44 bytes: a 2-byte
            // INTEGER header, 19 bytes of r, another 2-byte header and 21 bytes of s. The array
            // leaves s's leading zero at index 25, and 0x9A sits at index 26.
            byte[] expected = new byte[46];
            expected[0] = 0x30; expected[1] = 44;
            expected[2] = 0x02; expected[3] = 19; expected[4] = 0x10;
            expected[23] = 0x02; expected[24] = 21; expected[26] = 0x9A;
            byte[] der = CryptoHelper.EncodeSignature(raw, KeyAlgorithm.DSA);
            Assert.Equal(expected, der);
            var decoded = new DssSignatureBlob();
            BerReader.T(decoded, der);
            // Decoded, the signature must give back raw exactly: r's dropped zero restored and s's
            // added zero gone.
            Assert.Equal(raw, decoded.NO());
        }

        [Fact]
        public void OpensslRequestParsesValidatesAndEncodesBack()
        {
            // One RSA request with DNS alternative names, plus its public key as DER
            // SubjectPublicKeyInfo for comparison.
            Openssl("openssl req -new -newkey rsa:2048 -nodes -subj /O=Org/CN=name -addext subjectAltName=DNS:a.example,DNS:b.example -keyout k.pem -outform DER -out r.der"
                + " && openssl pkey -in k.pem -pubout -outform DER -out pub.der");
            byte[] der = Read("r.der");
            var request = new CertificationRequest(der);
            Assert.True(request.Validate());
            Assert.Equal("CN=name, O=Org", request.Subject.ToString());
            Assert.Equal(Read("pub.der"), request.PublicKey.Encode());
            Assert.Equal("2.5.29.17", request.CertificateExtensions[0].Oid);
            Assert.Equal(new[] { "a.example", "b.example" }, request.GetAlternativeHostnames());
            // Re-encoding must return openssl's exact bytes.
            Assert.Equal(der, request.Encode());

            // Flipping the lowest bit of the last byte, which lies in the signature, must make
            // validation fail.
            der[der.Length - 1] ^= 1;
            Assert.False(new CertificationRequest(der).Validate());

            // The same key with no extensions: GetAlternativeHostnames must then give null, not an
            // empty array.
            Openssl("openssl req -new -key k.pem -subj /CN=plain -outform DER -out plain.der");
            Assert.Null(new CertificationRequest(Read("plain.der")).GetAlternativeHostnames());
        }

        [Fact]
        public void OpensslSpkacValidatesWithItsChallengeOnly()
        {
            // openssl spkac prints one line, SPKAC= followed by base64; trimming it and cutting
            // the prefix leaves the DER to parse.
            string spkac = Openssl("openssl genrsa -out k.pem 2048 && openssl pkey -in k.pem -pubout -outform DER -out pub.der && openssl spkac -key k.pem -challenge x");
            var signed = new SignedPublicKeyAndChallenge(Convert.FromBase64String(spkac.Trim().Substring("SPKAC=".Length)));
            // Validation holds only for the challenge the signature was made with.
            Assert.True(signed.Validate("x"));
            Assert.False(signed.Validate("y"));
            Assert.Equal(Read("pub.der"), signed.PublicKey.Encode());
        }

        // A CA (ca.pem, ca.key) and a leaf it issued with the serial number 0x0123 (l.pem, l.der,
        // l.key); returns openssl's lines of the leaf's subject key identifier and modulus.
        private string MakeIssuedCertificate()
        {
            return Openssl("openssl req -x509 -newkey rsa:1024 -nodes -days 1 -subj /CN=ca -keyout ca.key -out ca.pem"
                + " && echo subjectKeyIdentifier=hash > ext.cnf && openssl req -new -newkey rsa:1024 -nodes -subj /O=Org/CN=leaf -keyout l.key"
                + " | openssl x509 -req -CA ca.pem -CAkey ca.key -set_serial 0x0123 -days 1 -extfile ext.cnf -out l.pem"
                + " && openssl x509 -in l.pem -outform DER -out l.der && openssl x509 -in l.pem -noout -ext subjectKeyIdentifier -modulus");
        }

        private static byte[] Hex(string text)
        {
            // Drops colons and the surrounding whitespace openssl leaves, such as its indent,
            // before converting.
            return StringHelper.HexToBytes(text.Replace(":", "").Trim());
        }

        /// <summary>
        /// The PKCS#7 signedData content type, used to unwrap the openssl PKCS#7 files below.
        /// </summary>
        private static readonly ObjectIdentifier SignedData = new ObjectIdentifier("1.2.840.113549.1.7.2");

        [Fact]
        public void OpensslCertificateGivesSubjectIssuerSerialNumberAndKey()
        {
            // printed[1] is the key identifier line and printed[2] the modulus line.
            string[] printed = MakeIssuedCertificate().Split('\n');
            var certificate = new Certificate(Read("l.der"));
            Assert.Equal("CN=leaf, O=Org", certificate.GetSubject().ToString());
            Assert.Equal("CN=ca", certificate.GetIssuer().ToString());
            // Serial 0x0123 from -set_serial comes back as its two content bytes.
            Assert.Equal(new byte[] { 0x01, 0x23 }, certificate.GetSerialNumber());
            Assert.Equal(Hex(printed[1]), certificate.GetSubjectKeyIdentifier());
            Assert.Equal(KeyAlgorithm.RSA, certificate.KeyAlgorithm);
            Assert.Equal(Hex(printed[2].Substring("Modulus=".Length)), certificate.GetRSAParameters(false, true).Modulus);

            Openssl("openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 1 -subj /CN=ec -keyout ec.key -outform DER -out ec.der");
            // An EC certificate has no RSA key, so asking it for RSA parameters must throw.
            Assert.Throws<CertificateException>(() => new Certificate(Read("ec.der")).GetRSAParameters(false, true));
        }

        [Theory]
        [InlineData(AsymmetricKeyAlgorithmId.RSA, 2048, SignatureHashAlgorithm.SHA256)]
        [InlineData(AsymmetricKeyAlgorithmId.DSA, 1024, SignatureHashAlgorithm.SHA1)]
        public void CertificateSignedHereLoadsAndPassesOpensslVerify(AsymmetricKeyAlgorithmId algorithm, int bits, SignatureHashAlgorithm hash)
        {
            // Built from the raw DER of a .NET X500 name.
            var name = new DistinguishedName(new X500DistinguishedName("CN=made here").RawData);
            using (var key = new AsymmetricKeyAlgorithm())
            {
                key.GenerateKey(algorithm, bits);
                var signer = new SigningIdentity(hash, key);
                // The same name is both issuer and subject, making the certificate self-signed. It
                // has serial 05, no extensions, and a validity running from an hour ago to a day
                // ahead.
                var structure = new CertificateStructure(signer, name, new byte[] { 0x05 }, name, signer.GetPublicKey(), new CertificateExtensionCollection(), DateTime.Now.AddHours(-1), DateTime.Now.AddDays(1));
                File.WriteAllBytes(Path.Combine(dir, "c.der"), DerWriter.W(structure));
            }
            Assert.Equal("CN=made here", new X509Certificate2(Read("c.der")).Subject);
            // With the certificate trusted as its own CA, openssl verify must print c.pem: OK,
            // which shows that the signature made here checks out.
            Assert.Contains("c.pem: OK", Openssl("openssl x509 -inform DER -in c.der -out c.pem && openssl verify -CAfile c.pem c.pem"));
        }

        [Fact]
        public void FinderFindsAStoreCertificateByIssuerAndSerialNumberAndByKeyIdentifier()
        {
            string keyIdentifier = Openssl("openssl req -x509 -newkey rsa:1024 -nodes -days 1 -subj /CN=finder-" + Guid.NewGuid().ToString("N")
                + " -set_serial 0x0456 -keyout k.pem -outform DER -out c.der && openssl x509 -inform DER -in c.der -noout -ext subjectKeyIdentifier").Split('\n')[1];
            var added = new X509Certificate2(Read("c.der"));
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // The test expects CertificateFinder.Default to find the certificate in the
                // current user's personal store. The finally block takes it out again even when an
                // assertion fails.
                store.Add(added);
                try
                {
                    // The issuer name comes from the certificate itself, and the serial 0x0456 is
                    // given as its two bytes.
                    var byIssuer = new SubjectIdentifier(new IssuerAndSerialNumber(new DistinguishedName(added.IssuerName.RawData), new byte[] { 0x04, 0x56 }));
                    var byKey = new SubjectIdentifier(new Asn1OctetString(Hex(keyIdentifier)));
                    foreach (SubjectIdentifier identifier in new[] { byIssuer, byKey })
                    {
                        CertificateChain chain = CertificateFinder.Default.Find(identifier, null);
                        // Each identifier must yield a chain of exactly that one certificate.
                        Assert.Equal(1, chain.Count);
                        Assert.Equal(added.RawData, chain[0].GetRawCertData());
                    }
                }
                finally
                {
                    store.Remove(added);
                }
            }
        }

        [Fact]
        public void CertificateCollectionParsesOpensslPkcs7()
        {
            MakeIssuedCertificate();
            // crl2pkcs7 -nocrl wraps both PEM certificates in a PKCS#7 signedData without CRLs;
            // ca.der is written for comparison.
            Openssl("cat ca.pem l.pem > both.pem && openssl crl2pkcs7 -nocrl -certfile both.pem -outform DER -out p7.der && openssl x509 -in ca.pem -outform DER -out ca.der");
            var choices = new RevocationInfoChoices();
            BerReader.T(new Pkcs7ContentInfo(choices, SignedData), Read("p7.der"));
            Assert.Equal(2, choices.Certificates.Count);
            // Order is kept: the CA comes first, as it did in both.pem.
            Assert.Equal(Read("ca.der"), choices.Certificates[0].GetRawCertData());
            Assert.Equal(Read("l.der"), choices.Certificates[1].GetRawCertData());
        }

        [Fact]
        public void OpensslCrlGivesTheRevokedSerialNumberAndDate()
        {
            MakeIssuedCertificate();
            // A minimal openssl ca configuration: index.txt as the database, SHA-256, and a CRL
            // valid for one day.
            File.WriteAllText(Path.Combine(dir, "ca.cnf"), "[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\ndefault_md=sha256\ndefault_crl_days=1\n");
            Openssl("touch index.txt && openssl ca -config ca.cnf -keyfile ca.key -cert ca.pem -revoke l.pem"
                + " && openssl ca -config ca.cnf -keyfile ca.key -cert ca.pem -gencrl -out crl.pem && openssl crl -in crl.pem -outform DER -out crl.der && openssl crl2pkcs7 -in crl.pem -outform DER -out p7.der");
            // openssl's index.txt is tab-separated, and after a revocation its field 2 holds the
            // revocation time as YYMMDDHHMMSSZ.
            string revoked = File.ReadAllText(Path.Combine(dir, "index.txt")).Split('\t')[2];

            var choices = new RevocationInfoChoices();
            BerReader.T(new Pkcs7ContentInfo(choices, SignedData), Read("p7.der"));
            RevokedCertificateCollection entries = choices.Crl[0].RevokedCertificates;
            Assert.Single(entries);
            // Re-encoding the parsed CRL must give openssl's DER exactly.
            Assert.Equal(Read("crl.der"), DerWriter.W(choices.Crl[0]));
            Assert.Equal(new byte[] { 0x01, 0x23 }, entries[0].SerialNumber);
            // The date is compared in UTC, in the same two-digit-year form as index.txt.
            Assert.Equal(revoked, entries[0].RevocationDate.ToUniversalTime().ToString("yyMMddHHmmss'Z'"));
        }

        [Fact]
        public void OpensslCmsRecipientsParseWithIssuerAndSerialNumber()
        {
            MakeIssuedCertificate();
            // The message is encrypted to the RSA leaf and to an EC certificate with serial
            // 0x0a02, giving one recipient of each kind.
            Openssl("openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 1 -subj /CN=ec -set_serial 0x0a02 -keyout ec.key -out ec.pem"
                + " && echo text | openssl cms -encrypt -aes128 -outform DER -out m.der l.pem ec.pem");
            var message = new EnvelopedData();
            BerReader.T(new Pkcs7ContentInfo(message, new ObjectIdentifier("1.2.840.113549.1.7.3")), Read("m.der"));
            // The re-encoded RecipientInfos must appear verbatim inside the message. Comparing
            // dash-separated hex keeps any match on byte boundaries.
            Assert.Contains(BitConverter.ToString(DerWriter.W(message.RecipientInfos)), BitConverter.ToString(Read("m.der")));

            // Recipients come in command-line order: key transport for the RSA leaf, then key
            // agreement for the EC certificate.
            SubjectIdentifier rsaRecipient = ((KeyTransRecipientInfo)message.RecipientInfos[0]).RecipientIdentifier;
            Assert.Equal("CN=ca", rsaRecipient.Issuer.ToString());
            Assert.Equal(new byte[] { 0x01, 0x23 }, rsaRecipient.SerialNumber);
            SubjectIdentifier ecRecipient = ((KeyAgreeRecipientInfo)message.RecipientInfos[1]).RecipientEncryptedKeys[0].SubjectId;
            // The EC certificate is self-signed, so its issuer is CN=ec.
            Assert.Equal("CN=ec", ecRecipient.Issuer.ToString());
            Assert.Equal(new byte[] { 0x0a, 0x02 }, ecRecipient.SerialNumber);
        }

        [Fact]
        public void ChainIsValidOnlyWithItsRootTrustedAndTheServerNameMatching()
        {
            // A self-signed root with a unique CN and the wildcard name *.example.
            Openssl("openssl req -x509 -newkey rsa:1024 -nodes -days 1 -subj /CN=root-" + Guid.NewGuid().ToString("N")
                + " -addext subjectAltName=DNS:*.example -keyout k.pem -outform DER -out c.der");
            var chain = new CertificateChain();
            chain.Add(new Certificate(Read("c.der")));
            // Before the certificate is trusted, validation fails with RootNotTrusted.
            Assert.Equal(ValidationStatus.RootNotTrusted, chain.Validate("a.example", ValidationOptions.None).Status);

            var root = new X509Certificate2(Read("c.der"));
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Added to the current user's Root store and removed in finally, so a failed
                // assertion leaves no trusted root behind.
                store.Add(root);
                try
                {
                    Assert.True(chain.Validate("a.example", ValidationOptions.None).Valid);
                    // The test expects the wildcard to cover a.example but not a.b.example, which
                    // has one more label; that case must fail with CnNotMatch.
                    ValidationResult mismatch = chain.Validate("a.b.example", ValidationOptions.None);
                    Assert.Equal(new object[] { false, ValidationStatus.CnNotMatch }, new object[] { mismatch.Valid, mismatch.Status });
                }
                finally
                {
                    store.Remove(root);
                }
            }
        }

        [Fact]
        public void TruncatedDerRaisesCryptographicException()
        {
            // Only the exception type is checked.
            Assert.Throws<CryptographicException>(() => BerReader.T(new DssParamsBlob(), new byte[] { 0x30, 0x06, 0x02, 0x01, 0x01, 0x02, 0x01 }));
        }
    }
}
