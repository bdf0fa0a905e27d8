using System;
using System.Collections.Generic;
using TesterCore_SSH;
using Xunit;

namespace DeviceTester.Tests
{
    // The macOS host is the test sshd on port 22 with the system_profiler stand-in that .ci/run puts
    // in the test user's ~/bin (tests/DeviceTester.Tests/system_profiler).
    public class MacScanningTests
    {
        [Fact]
        public void ScanMacReturnsTheItemsKeyedByThePlistKeys()
        {
            List<Dictionary<string, string>> items = MacScanning.scanMac(TestSettings.SshHost, "SPHardwareDataType", TestSettings.SshUser, TestSettings.SshPassword, 20000);
            Dictionary<string, string> hardware = Assert.Single(items);
            Assert.Equal(new[] { "name", "machine_name", "number_processors", "physical_memory" }, hardware.Keys);
            Assert.Equal("hardware_overview", hardware["name"]);
            Assert.Equal(Environment.MachineName, hardware["machine_name"]);
        }

        [Fact]
        public void InvalidDataTypeIsRefusedBeforeTheCommandRuns()
        {
            List<Dictionary<string, string>> items = MacScanning.scanMac(TestSettings.SshHost, "SPHardwareDataType; id", TestSettings.SshUser, TestSettings.SshPassword, 20000);
            // no "XML" entry: no output was read
            Assert.Equal(new Dictionary<string, string> { { "Error", "Invalid data type 'SPHardwareDataType; id'" } }, Assert.Single(items));
        }
    }
}
