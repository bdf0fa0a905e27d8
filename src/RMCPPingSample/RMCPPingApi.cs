using System;
using System.Net;
using System.Net.Sockets;

namespace RMCPPingSample
{
	/// <summary>
	/// Sends the ASF RMCP Presence Ping to UDP 623 and reads the Presence Pong.
	/// </summary>
	public static class RMCPPingApi
	{
		public const int DefaultTimeout = 3000;

		private const int IntelIana = 343;

		/// <summary>
		/// Throws when no Intel pong comes within the timeout.
		/// </summary>
		public static PlatformData GetPlatformData(string host, int timeout = DefaultTimeout)
		{
			byte tag = (byte)new Random().Next(0, 255);
			// RMCP header (version 6, sequence FF: no ack, class 6: ASF), ASF IANA 4542, Presence Ping
			byte[] ping = { 0x06, 0x00, 0xFF, 0x06, 0x00, 0x00, 0x11, 0xBE, 0x80, tag, 0x00, 0x00 };
			using (var udp = new UdpClient())
			{
				udp.Client.ReceiveTimeout = timeout;
				udp.Connect(host, 623);
				udp.Send(ping, ping.Length);
				var from = new IPEndPoint(IPAddress.Any, 0);
				byte[] pong;
				do
					pong = udp.Receive(ref from);
				while (pong.Length < 12 || pong[8] != 0x40 || pong[9] != tag);
				// the pong's data follows the 12 byte headers: IANA, OEM bytes, entities, interactions
				byte[] data = new byte[16];
				Array.Copy(pong, 12, data, 0, Math.Min(16, pong.Length - 12));
				if ((data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]) != IntelIana)
					throw new InvalidOperationException("Presence Pong is not from an Intel platform");
				var result = new PlatformData { MajorVersion = data[6] >> 4, MinorVersion = data[6] & 0x0F };
				if (data[6] == 0)
				{
					result.MajorVersion = data[10];
					result.MinorVersion = data[11];
				}
				result.ProvisioningState = data[7] <= 2 ? (ProvisioningState)data[7] : ProvisioningState.Unknown;
				return result;
			}
		}
	}
}
