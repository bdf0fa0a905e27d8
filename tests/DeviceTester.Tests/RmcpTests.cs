using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RMCPPingSample;
using Xunit;

namespace DeviceTester.Tests
{
    public class RmcpTests
    {
        [Fact]
        public async Task PresencePongGivesVersionAndStateAndSilenceThrows()
        {
            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 623)))
            {
                var answer = Task.Factory.StartNew(() =>
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] ping = responder.Receive(ref from);
                    Assert.Equal(0x80, ping[8]);
                    // pong: Intel IANA 343, version byte 0 so bytes 11-12 hold 11.8, provisioned
                    byte[] pong = { 6, 0, 0xFF, 6, 0, 0, 0x11, 0xBE, 0x40, ping[9], 0, 16,
                        0, 0, 1, 0x57, 0, 0, 0, 2, 0, 0, 11, 8, 0, 0, 0, 0 };
                    responder.Send(pong, pong.Length, from);
                }, TaskCreationOptions.LongRunning);
                var data = RMCPPingApi.GetPlatformData("127.0.0.1");
                await answer;
                Assert.Equal(11, data.MajorVersion);
                Assert.Equal(8, data.MinorVersion);
                Assert.Equal(ProvisioningState.Configured, data.ProvisioningState);
                Assert.ThrowsAny<Exception>(() => RMCPPingApi.GetPlatformData("127.0.0.1", 300));
            }
        }
    }
}
