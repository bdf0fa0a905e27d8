using System;
using System.Text;
using Rebex.Net;
using Xunit;

namespace DeviceTester.Tests
{
    // Against the local sshd that .ci/run starts; SSH_TEST_HOST/PORT/USER/PASSWORD override it.
    public class SshTests
    {
        static string Setting(string name, string value)
        {
            return Environment.GetEnvironmentVariable(name) ?? value;
        }

        static readonly string Host = Setting("SSH_TEST_HOST", "127.0.0.1");
        static readonly int Port = int.Parse(Setting("SSH_TEST_PORT", "2222"));
        static readonly string User = Setting("SSH_TEST_USER", "sshtest");
        static readonly string Password = Setting("SSH_TEST_PASSWORD", "sshtest-pw");

        class Session : SshSession
        {
            public Session(ISocket socket) : base(socket) { }
        }

        static SshSession Connect(Action<SshSession> setup = null)
        {
            ISocket socket = new Proxy().CreateSocket();
            socket.Connect(Host, Port);
            var session = new Session(socket) { Timeout = 20000 };
            if (setup != null) setup(session);
            session.Negotiate();
            return session;
        }

        static string Run(SshSession session, string command, int window = 2 * 1024 * 1024)
        {
            SshChannel channel = session.OpenChannel(SshChannelType.Session, window);
            channel.RequestExec(command);
            var output = new StringBuilder();
            var buffer = new byte[4096];
            int n;
            while ((n = channel.Receive(buffer, 0, buffer.Length)) > 0)
                output.Append(Encoding.ASCII.GetString(buffer, 0, n));
            channel.Close();
            Assert.Equal(0, channel.ExitStatus.ExitCode);
            return output.ToString();
        }

        class Log : Rebex.LogWriterBase
        {
            public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();
            protected override void WriteMessage(string message) { Lines.Add(message); }
        }

        [Fact]
        public void ConnectLoginAndRunCommand()
        {
            var log = new Log();
            using (SshSession session = Connect(s => s.LogWriter = log))
            {
                Assert.StartsWith("SSH-2.0-OpenSSH", session.ServerIdentification);
                Assert.Contains(log.Lines, line => line.Contains("[SSH] Server identification: SSH-2.0-OpenSSH"));
                Assert.NotNull(session.Fingerprint);
                session.Authenticate(User, Password, null);
                Assert.True(session.IsAuthenticated);
                Assert.Equal("hello " + User + "\n", Run(session, "echo hello $(whoami)"));
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            using (SshSession session = Connect())
            {
                var ex = Assert.Throws<SshException>(() => session.Authenticate(User, "wrong", null));
                Assert.Contains("password", ex.Message);
                Assert.False(session.IsAuthenticated);
            }
        }

        [Fact]
        public void LargeOutputNeedsWindowAdjustAndRekey()
        {
            using (SshSession session = Connect())
            {
                session.Authenticate(User, Password, null);
                // ten times the window: the server stalls unless the window is adjusted; the
                // server's RekeyLimit makes it start key exchanges on the way
                Assert.Equal(327680, Run(session, "head -c 327680 /dev/zero | tr '\\0' x", 32768).Length);
            }
        }

        [Fact]
        public void EachCipherTheServerAcceptsWorksAndOneItLacksFailsClearly()
        {
            foreach (string cipher in new[] { "aes128-ctr", "aes256-cbc", "3des-cbc" })
            {
                using (SshSession session = Connect(s => s.Parameters.SetEncryptionAlgorithms(cipher)))
                {
                    Assert.Contains(cipher, session.Cipher);
                    session.Authenticate(User, Password, null);
                    Assert.Equal("ok\n", Run(session, "echo ok"));
                }
            }
            var ex = Assert.Throws<SshException>(() => Connect(s => s.Parameters.SetEncryptionAlgorithms("3des-ctr")));
            Assert.Contains("encryption", ex.Message);
        }

        [Fact]
        public void RejectedFingerprintDisconnects()
        {
            string seen = null;
            var ex = Assert.Throws<SshException>(() => Connect(s => s.FingerprintCheck += (sender, e) => { seen = e.Fingerprint.ToString(); e.Accept = false; }));
            Assert.Equal("9", ex.ProtocolCode);
            Assert.Matches("^([0-9a-f]{2}:){15}[0-9a-f]{2}$", seen);
        }
    }
}
