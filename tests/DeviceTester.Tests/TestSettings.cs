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
        public static readonly string KerberosRealm = Get("KRB5_TEST_REALM", "DEVICETESTER.TEST");
        public static readonly int KerberosKdcPort = int.Parse(Get("KRB5_TEST_KDC_PORT", "7088"));
        public static readonly string KerberosPassword = Get("KRB5_TEST_PASSWORD", "sshtest-krb");
        public static readonly int SshGssApiPort = int.Parse(Get("SSH_TEST_GSSAPI_PORT", "2223"));
        public static readonly string SnmpHost = Get("SNMP_HOST", "127.0.0.1");
        public static readonly string SnmpCommunity = Get("SNMP_COMMUNITY", "public");
    }
}
