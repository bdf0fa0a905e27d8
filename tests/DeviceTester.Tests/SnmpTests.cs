using System;
using System.Linq;
using System.Net;
using TesterCore_SNMP_51;
using Xunit;

namespace DeviceTester.Tests
{
    /// <summary>Runs against the snmpd that .ci/run starts; see "Test servers" in README.md.</summary>
    public class SnmpTests
    {

        static readonly string Host = TestSettings.SnmpHost;
        static readonly string Community = TestSettings.SnmpCommunity;

        [Fact]
        public void ScanV2cListsTheHostname()
        {
            // No v3 passwords are given for v2c; the v3 test below passes the user name where this
            // passes the community.
            var result = new SnmpScanner(Host, 2, 0, Community, null, null, 2000).getSnmpResult();
            Assert.Contains(result, line => line.StartsWith("Hostname: ") && line.Length > "Hostname: ".Length);
            // Each query gets a line whether or not it is answered, so a miss shows up as a "No
            // result for" line.
            Assert.Contains(result, line => line.StartsWith("No result for NTServer"));
            // without the first-OID check the queries are sent all the same
            var unchecked_ = new SnmpScanner2(Dns.GetHostAddresses(Host)[0], 2, 0, Community, null, null, 2, false).ScanSnmp(SnmpScanner2.oids.Where(q => q.Description == "Hostname").ToList());
            // One query goes in and one line comes out.
            Assert.StartsWith("Hostname: ", Assert.Single(unchecked_));
        }

        /// <summary>
        /// Each row pairs the flags with the user that the snmpd has for them; the named setting
        /// overrides the default user.
        /// </summary>
        [Theory]
        [InlineData(0x02, "SNMP_V3_AUTH_USER", "authuser")]
        [InlineData(0x22, "SNMP_V3_AES_USER", "aesuser")]
        public void ScanV3ListsTheHostname(byte flags, string userSetting, string user)
        {
            var result = new SnmpScanner(Host, 3, flags, TestSettings.Get(userSetting, user), TestSettings.Get("SNMP_V3_AUTHPASS", "authpass123"),
                TestSettings.Get("SNMP_V3_PRIVPASS", "privpass123"), 2000).getSnmpResult();
            Assert.Contains(result, line => line.StartsWith("Hostname: ") && line.Length > "Hostname: ".Length);
        }

        [Fact]
        public void ScanWithWrongCommunityGivesNoResult()
        {
            var result = new SnmpScanner(Host, 2, 0, Community + "-wrong", null, null, 1000).getSnmpResult();
            // The agent ignores a wrong community, so no query is answered and one summary line
            // replaces the per-OID lines.
            Assert.Equal(new[] { "No result for all OIDs." }, result);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void WalkStopsAtTheEndOfTheSubtree(byte version)
        {
            SnmpProvider provider = SnmpScanner2.buildProvider(Host, version, 0, Community, null, null, 2000);
            // ifNumber from IF-MIB: the number of rows in the interface table.
            int interfaces = int.Parse(provider.Get("1.3.6.1.2.1.2.1.0").ToString());
            // The ifIndex column of ifTable; a walk that ran past the column would return more
            // entries than ifNumber.
            var indexes = provider.Walk("1.3.6.1.2.1.2.2.1.1", "", 1);
            Assert.Equal(interfaces, indexes.Count);
            // The ifIndex value equals the OID's last arc, e.g. 1 at 1.3.6.1.2.1.2.2.1.1.1.
            Assert.All(indexes, kv => Assert.Equal("1.3.6.1.2.1.2.2.1.1." + kv.Value, kv.Key.ToString()));
        }

        [Fact]
        public void GetInterfacesListsLoopback()
        {
            SnmpProvider provider = SnmpScanner2.buildProvider(Host, 2, 0, Community, null, null, 2000);
            var interfaces = new SnmpInterfaceScanner(provider).GetInterfaces();
            // Single fails if there is no interface named "lo" or more than one.
            InterfaceInfo lo = interfaces.Single(i => i.Descr == "lo");
            Assert.Equal("127.0.0.1", lo.IpAddress);
            Assert.Equal("255.0.0.0", lo.Mask);
        }
    }
}
