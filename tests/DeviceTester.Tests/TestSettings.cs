using System;

namespace DeviceTester.Tests
{
    /// <summary>
    /// Where the test servers that .ci/run starts are found; see "Test servers" in README.md.
    /// An environment variable of the same name overrides each default.
    /// </summary>
    static class TestSettings
    {
        /// <summary>
        /// Only an unset variable falls back; one set to an empty string yields the empty string.
        /// </summary>
        public static string Get(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable(name) ?? fallback;
        }

        /// <summary>
        /// Read once per process, when the class is first used.
        /// </summary>
        public static readonly string SshHost = Get("SSH_TEST_HOST", "127.0.0.1");
        /// <summary>
        /// A value that is not a number makes int.Parse throw during type initialization, which
        /// fails every test that uses TestSettings.
        /// </summary>
        public static readonly int SshPort = int.Parse(Get("SSH_TEST_PORT", "2222"));
        public static readonly string SshUser = Get("SSH_TEST_USER", "sshtest");
        public static readonly string SshPassword = Get("SSH_TEST_PASSWORD", "sshtest-pw");
        public static readonly string KerberosRealm = Get("KRB5_TEST_REALM", "DEVICETESTER.TEST");
        public static readonly int KerberosKdcPort = int.Parse(Get("KRB5_TEST_KDC_PORT", "7088"));
        public static readonly string KerberosPassword = Get("KRB5_TEST_PASSWORD", "sshtest-krb");
        public static readonly int SshGssApiPort = int.Parse(Get("SSH_TEST_GSSAPI_PORT", "2223"));
        public static readonly string SshKeys = Get("SSH_TEST_KEYS", "/tmp/devicetester-sshkeys");
        public static readonly string SshKeyPassphrase = Get("SSH_TEST_KEY_PASSPHRASE", "key-pw");
        public static readonly string SnmpHost = Get("SNMP_HOST", "127.0.0.1");
        public static readonly string SnmpCommunity = Get("SNMP_COMMUNITY", "public");
        public static readonly string ProxyHost = Get("PROXY_TEST_HOST", "127.0.0.1");
        public static readonly int SocksPort = int.Parse(Get("SOCKS_TEST_PORT", "1080"));
        public static readonly int SocksAuthPort = int.Parse(Get("SOCKS_AUTH_TEST_PORT", "1081"));
        public static readonly string SocksUser = Get("SOCKS_TEST_USER", "sockstest");
        public static readonly string SocksPassword = Get("SOCKS_TEST_PASSWORD", "sockstest-pw");
        public static readonly int HttpProxyPort = int.Parse(Get("HTTP_PROXY_TEST_PORT", "3128"));
        public static readonly string HttpProxyUser = Get("HTTP_PROXY_TEST_USER", "proxytest");
        public static readonly string HttpProxyPassword = Get("HTTP_PROXY_TEST_PASSWORD", "proxytest-pw");
    }
}
