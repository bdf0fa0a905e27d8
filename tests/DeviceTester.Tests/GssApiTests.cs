using System;
using System.Diagnostics;
using System.IO;
using Rebex.Net;
using Rebex.Security.Authentication;
using Xunit;

namespace DeviceTester.Tests
{
    // Against the KDC and the GSSAPI sshd that .ci/run starts, through the secur32 stand-in
    // (stubs/secur32); the client's krb5.conf and ticket cache are the test's own.
    public class GssApiTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own config and ticket cache.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "dt-gssapi-" + Guid.NewGuid().ToString("N"));

        public GssApiTests()
        {
            Directory.CreateDirectory(dir);
            string config = Path.Combine(dir, "krb5.conf");
            // KDC on loopback at the test port, with DNS lookups and canonicalization off, so the
            // service name is built from "localhost" as given.
            File.WriteAllText(config, string.Format(
                "[libdefaults]\n default_realm = {0}\n dns_lookup_kdc = false\n dns_canonicalize_hostname = false\n rdns = false\n" +
                "[realms]\n {0} = {{\n  kdc = 127.0.0.1:{1}\n }}\n", TestSettings.KerberosRealm, TestSettings.KerberosKdcPort));
            // These variables are process-wide, which is one more reason the assembly runs one
            // test at a time.
            Environment.SetEnvironmentVariable("KRB5_CONFIG", config);
            Environment.SetEnvironmentVariable("KRB5CCNAME", "FILE:" + Path.Combine(dir, "ccache"));
        }

        public void Dispose()
        {
            // Removing the ticket cache means the next test starts with no ticket.
            Directory.Delete(dir, true);
        }

        static void Kinit()
        {
            // kinit reads the password from standard input; any exit code but 0 fails the test.
            var start = new ProcessStartInfo("kinit", TestSettings.SshUser) { UseShellExecute = false, RedirectStandardInput = true };
            using (Process kinit = Process.Start(start))
            {
                kinit.StandardInput.WriteLine(TestSettings.KerberosPassword);
                kinit.StandardInput.Close();
                kinit.WaitForExit();
                Assert.Equal(0, kinit.ExitCode);
            }
        }

        static SshException LoginFails(SshGssApiCredentials credentials)
        {
            // Generous timeout for the Kerberos round trips to the KDC.
            using (var ssh = new Ssh { Timeout = 20000 })
            {
                ssh.Connect("localhost", TestSettings.SshGssApiPort);
                var ex = Assert.Throws<SshException>(() => ssh.Login(credentials));
                // A failed GSSAPI login must leave the session unauthenticated.
                Assert.False(ssh.IsAuthenticated);
                return ex;
            }
        }

        [Fact]
        public void LoginWithKerberosTicketRunsCommand()
        {
            Kinit();
            using (var ssh = new Ssh { Timeout = 20000 })
            {
                ssh.Connect("localhost", TestSettings.SshGssApiPort);
                ssh.Login(new SshGssApiCredentials(TestSettings.SshUser));
                Assert.True(ssh.IsAuthenticated);
                // whoami prints the name followed by a newline.
                Assert.Equal(TestSettings.SshUser + "\n", ssh.RunCommand("whoami"));
            }
        }

        [Fact]
        public void LoginFailsWithTheSspiStatus()
        {
            // no ticket: the credentials are refused (SEC_E_NO_CREDENTIALS)
            SshException ex = LoginFails(new SshGssApiCredentials(TestSettings.SshUser));
            // The status is an HRESULT with the top bit set, hence the unchecked cast to a
            // negative int.
            Assert.Equal(unchecked((int)0x8009030E), Assert.IsType<SspiException>(ex.InnerException).ErrorCode);
            Assert.Contains("0x8009030E", ex.Message);

            // a ticket, but a service the KDC doesn't know: the context fails (SEC_E_TARGET_UNKNOWN)
            Kinit();
            ex = LoginFails(new SshGssApiCredentials(TestSettings.SshUser) { TargetName = "unknown.invalid" });
            Assert.Contains("0x80090303", ex.Message);
        }
    }
}
