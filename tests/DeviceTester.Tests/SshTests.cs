/*
 * Runs the Rebex Ssh client, and the code built on it, against a live SSH server whose host, port,
 * user, password and key files come from TestSettings. Connect creates a client with a 20-second
 * timeout and lets a test adjust it through setup before the TCP connection. It then logs in by
 * password unless login is false; tests of login failures or negotiation options pass false and
 * log in themselves. The tests cover password and key login, cipher choice, fingerprint rejection,
 * flow control over a large transfer, and async connect under a SynchronizationContext. They also
 * cover tunnelled sockets, shells, the virtual terminal, scripting and the scanning helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.TerminalEmulation;
using Xunit;

namespace DeviceTester.Tests
{
    // Against the local sshd that .ci/run starts; SSH_TEST_HOST/PORT/USER/PASSWORD override it.
    public class SshTests
    {

        static readonly string Host = TestSettings.SshHost;
        static readonly int Port = TestSettings.SshPort;
        static readonly string User = TestSettings.SshUser;
        static readonly string Password = TestSettings.SshPassword;

        /// <summary>
        /// setup runs before ssh.Connect because logging, cipher lists and the fingerprint handler
        /// must be in place before the handshake.
        /// </summary>
        static Ssh Connect(Action<Ssh> setup = null, bool login = true)
        {
            var ssh = new Ssh { Timeout = 20000 };
            if (setup != null) setup(ssh);
            ssh.Connect(Host, Port);
            if (login) ssh.Login(User, Password);
            return ssh;
        }

        /// <summary>
        /// Keeps every log message in memory, so a test can search the lines the client wrote.
        /// </summary>
        class Log : Rebex.LogWriterBase
        {
            public readonly List<string> Lines = new List<string>();
            protected override void WriteMessage(string message) { Lines.Add(message); }
        }

        [Fact]
        public void ConnectLoginAndRunCommand()
        {
            var log = new Log();
            using (Ssh ssh = Connect(s => s.LogWriter = log))
            {
                Assert.StartsWith("SSH-2.0-OpenSSH", ssh.Session.ServerIdentification);
                Assert.Contains(log.Lines, line => line.Contains("[SSH] Server identification: SSH-2.0-OpenSSH"));
                Assert.NotNull(ssh.Fingerprint);
                Assert.True(ssh.IsAuthenticated);
                // The remote shell expands $(whoami), so the output proves which user logged in;
                // RunCommand returns stdout including the trailing newline.
                Assert.Equal("hello " + User + "\n", ssh.RunCommand("echo hello $(whoami)"));
                // a second Connect or Login is refused and leaves the session as it was
                Assert.Throws<InvalidOperationException>(() => ssh.Connect(Host, Port));
                Assert.Throws<InvalidOperationException>(() => ssh.Login(User, Password));
                // A command after the refused calls shows the session still works.
                Assert.Equal("ok\n", ssh.RunCommand("echo ok"));
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            using (Ssh ssh = Connect(login: false))
            {
                // The SshException text must mention the password, and the client must stay
                // unauthenticated.
                var ex = Assert.Throws<SshException>(() => ssh.Login(User, "wrong"));
                Assert.Contains("password", ex.Message);
                Assert.False(ssh.IsAuthenticated);
            }
        }

        // key files that .ci/run makes with ssh-keygen and puttygen and puts in the user's authorized_keys
        [Theory]
        [InlineData("rsa_pem", true)]
        [InlineData("rsa_pkcs8", true)]
        [InlineData("rsa_openssh", false)]
        [InlineData("rsa.ppk", false)]
        public void KeyFileLogsIn(string file, bool encrypted)
        {
            // Only the two encrypted formats get the passphrase; the others are loaded with null.
            var key = new SshPrivateKey(Path.Combine(TestSettings.SshKeys, file), encrypted ? TestSettings.SshKeyPassphrase : null);
            using (Ssh ssh = Connect(login: false))
            {
                ssh.Login(User, key);
                Assert.Equal(User + "\n", ssh.RunCommand("whoami"));
            }
        }

        [Theory]
        [InlineData("rsa_pkcs8")]
        [InlineData("rsa_pem")]
        public void WrongKeyPassphraseIsTheLoadersError(string file)
        {
            var ex = Assert.Throws<CryptographicException>(() => new SshPrivateKey(Path.Combine(TestSettings.SshKeys, file), "wrong"));
            Assert.Contains("password is wrong", ex.Message);
        }

        [Fact]
        public void LargeOutputNeedsWindowAdjustAndRekey()
        {
            using (Ssh ssh = Connect())
            {
                // ten times the window: the server stalls unless the window is adjusted; the
                // server's RekeyLimit makes it start key exchanges on the way
                SshChannel channel = ssh.Session.OpenChannel(SshChannelType.Session, 32768);
                // 327680 bytes is exactly ten times the 32768-byte window passed to OpenChannel;
                // tr turns the zero bytes into x.
                channel.RequestExec("head -c 327680 /dev/zero | tr '\\0' x");
                int total = 0, n;
                var buffer = new byte[4096];
                // Receive returning 0 ends the output; total sums the chunks, which can be shorter
                // than the 4096-byte buffer.
                while ((n = channel.Receive(buffer, 0, buffer.Length)) > 0)
                    total += n;
                Assert.Equal(327680, total);
            }
        }

        [Fact]
        public void EachCipherTheServerAcceptsWorksAndOneItLacksFailsClearly()
        {
            // Each cipher is offered as the only choice, so the negotiated Session.Cipher must
            // contain its name.
            foreach (string cipher in new[] { "aes128-ctr", "3des-cbc" })
            {
                using (Ssh ssh = Connect(s => s.Settings.SshParameters.SetEncryptionAlgorithms(cipher)))
                {
                    Assert.Contains(cipher, ssh.Session.Cipher);
                    Assert.Equal("ok\n", ssh.RunCommand("echo ok"));
                }
            }
            // With only 3des-ctr offered, negotiation must fail before login, with a message that
            // names encryption.
            var ex = Assert.Throws<SshException>(() => Connect(s => s.Settings.SshParameters.SetEncryptionAlgorithms("3des-ctr"), false));
            Assert.Contains("encryption", ex.Message);
        }

        [Fact]
        public void RejectedFingerprintDisconnects()
        {
            string seen = null;
            // The handler records the fingerprint and then sets Accept to false, which makes
            // Connect throw.
            var ex = Assert.Throws<SshException>(() => Connect(s => s.FingerprintCheck += (sender, e) => { seen = e.Fingerprint.ToString(); e.Accept = false; }, false));
            // ProtocolCode holds the SSH disconnect reason as text; 9 is the transport protocol's
            // host-key-not-verifiable reason.
            Assert.Equal("9", ex.ProtocolCode);
            // Expects 16 bytes written as lower-case hex pairs joined by 15 colons.
            Assert.Matches("^([0-9a-f]{2}:){15}[0-9a-f]{2}$", seen);
        }

        // a context that posts to the pool, as a UI context posts to its thread
        class PostingContext : SynchronizationContext { }

        [Fact]
        public void ConnectAsyncWaitsForTheFingerprintVerdict()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new PostingContext());
            try
            {
                using (var ssh = new Ssh { Timeout = 20000 })
                {
                    ssh.FingerprintCheck += (sender, e) => { Thread.Sleep(300); e.Accept = true; };
                    Assert.True(ssh.ConnectAsync(Host, Port).Wait(30000));
                    Assert.True(ssh.IsConnected);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void TunnelSocketIsConnectedWithNothingToRead()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (Ssh ssh = Connect())
                {
                    ISocket socket = ssh.Session.ToSocketFactory().CreateSocket();
                    socket.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                    using (TcpClient peer = listener.AcceptTcpClient())
                    {
                        // Connected and Available are read on pool tasks with a 5-second wait, so
                        // a blocking call fails the test instead of hanging it; the peer sends
                        // nothing, so Available must be 0.
                        Task<bool> connected = Task.Run(() => socket.Connected);
                        Assert.True(connected.Wait(5000) && connected.Result);
                        Task<int> available = Task.Run(() => socket.Available);
                        Assert.True(available.Wait(5000) && available.Result == 0);
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void WellKnownShellRunsCommands()
        {
            using (Ssh ssh = Connect())
            {
                Shell shell = ssh.StartShell(ShellMode.WellKnownShell);
                shell.SendCommand("uname");
                // ReadAll returns the command's output, and the test compares it with surrounding
                // whitespace trimmed.
                Assert.Equal("Linux", shell.ReadAll().Trim());
                shell.SendCommand("echo $((6*7))");
                Assert.Equal("42", shell.ReadAll().Trim());
            }
        }

        [Fact]
        public void VirtualTerminalReceivesCommandOutput()
        {
            using (Ssh ssh = Connect())
            using (VirtualTerminal terminal = ssh.StartVirtualTerminal())
            {
                // The shell, not the test, evaluates $((6*7)), so vt42 appears only in the output
                // and not in the echoed command line.
                terminal.SendToServer("echo vt$((6*7))\n");
                string received = "";
                // Reading continues until vt42 has arrived, or until Process returns any state
                // other than DataReceived.
                while (!received.Contains("vt42") && terminal.Process(10000) == TerminalState.DataReceived)
                    received += terminal.ReceivedData;
                Assert.Contains("vt42", received);
            }
        }

        [Fact]
        public void ScriptingReadsUntilPrompt()
        {
            using (Ssh ssh = Connect())
            {
                Scripting scripting = ssh.StartScripting();
                // DetectPrompt learns the prompt from the live shell, so no prompt needs to be
                // configured.
                scripting.DetectPrompt();
                scripting.SendCommand("echo $((6*7))");
                Assert.Equal("42", scripting.ReadUntilPrompt().Trim());
            }
        }

        [Fact]
        public void ScanSshReportsServerAndCommandOutput()
        {
            // scanSsh takes a map from result names to commands; it returns the server
            // identification under "SSH server" and each command's output under its own name.
            var result = TesterCore_SSH.SshScanning.scanSsh(Host, new Dictionary<string, string> { { "Kernel", "uname" }, { "Lines", "printf 'a\\nb\\n'" } }, User, Password, Port, 20000);
            Assert.StartsWith("SSH-2.0-OpenSSH", result["SSH server"]);
            Assert.Equal("Linux", result["Kernel"]);
            // Multi-line output is stored with a leading newline and each line tab-indented:
            // "a\nb\n" becomes "\n\ta\n\tb".
            Assert.Equal("\n\ta\n\tb", result["Lines"]);
            // An Error entry must be absent from the result.
            Assert.False(result.ContainsKey("Error"));
        }
    }
}
