using System.Collections.Generic;
using System.Linq;
using TesterCore_SSH;
using Xunit;

namespace DeviceTester.Tests
{
    // SshScanning's calls that connect on SSH's default port 22, where .ci/run starts the test sshd too.
    public class SshScanningTests
    {
        [Fact]
        public void TestSshAlgorithmsMarksTheCiphersTheServerRefuses()
        {
            List<Dictionary<string, string>> results = SshScanning.testSshAlgorithms(TestSettings.SshHost, TestSettings.SshUser, TestSettings.SshPassword, 20000);
            // the default, ten prefix sets of the list, then each of its 20 ciphers alone
            Assert.Equal(31, results.Count);
            Assert.Equal("default", results[0]["Alghorithms"]);
            Assert.All(results.Take(11), r => Assert.Equal("Linux", r["uname"]));
            foreach (Dictionary<string, string> result in results.Skip(11))
            {
                string cipher = result["Alghorithms"];
                // the test sshd offers OpenSSH's AES ciphers and, by its config, the CBC ones and 3des-cbc
                if (cipher.StartsWith("aes") || cipher == "3des-cbc")
                    Assert.Equal("Linux", result["uname"]);
                else
                    Assert.Equal(new[] { "The server supports none of the requested encryption algorithms.", "3" }, new[] { result["Error"], result["Errorcode"] });
            }
        }

        [Fact]
        public void ScanDracReturnsTheShellsReplyLines()
        {
            // the plain shell knows neither line that scanDrac sends; the prompt after the last reply is cut
            string result = SshScanning.scanDrac(TestSettings.SshHost, TestSettings.SshUser, TestSettings.SshPassword);
            Assert.Contains("smclp: not found", result);
            Assert.Matches("show: not found\r?$", result);
        }
    }
}
