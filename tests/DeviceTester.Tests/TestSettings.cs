using System;

namespace DeviceTester.Tests
{
    /// <summary>
    /// Where the test servers that .ci/run starts are found; see "Test servers" in README.md.
    /// An environment variable of the same name overrides each default.
    /// </summary>
    static class TestSettings
    {
        public static string Get(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        public static readonly string SshHost = Get("SSH_TEST_HOST", "127.0.0.1");
        public static readonly int SshPort = int.Parse(Get("SSH_TEST_PORT", "2222"));
        public static readonly string SshUser = Get("SSH_TEST_USER", "sshtest");
        public static readonly string SshPassword = Get("SSH_TEST_PASSWORD", "sshtest-pw");
        public static readonly string SshKeys = Get("SSH_TEST_KEYS", "/tmp/devicetester-sshkeys");
        public static readonly string SshKeyPassphrase = Get("SSH_TEST_KEY_PASSPHRASE", "key-pw");
        public static readonly string SnmpHost = Get("SNMP_HOST", "127.0.0.1");
        public static readonly string SnmpCommunity = Get("SNMP_COMMUNITY", "public");
    }
}
