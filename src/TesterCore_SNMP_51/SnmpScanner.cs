using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TesterCore_SNMP_51
{
	/// <summary>
	/// The SNMP scan as DeviceScanner runs it: by host name, with the timeout in milliseconds.
	/// </summary>
	public class SnmpScanner : SnmpScanner2
	{
		public SnmpScanner(string host, byte version, byte flags, string community, string pass, string privPass, int timeoutMs)
			: base(resolve(host), version, flags, community, pass, privPass, Math.Max(1, (timeoutMs + 999) / 1000), true)
		{
		}

		private static IPAddress resolve(string host)
		{
			IPAddress ip;
			if (IPAddress.TryParse(host, out ip))
				return ip;
			IPAddress[] addresses = Dns.GetHostAddresses(host);
			return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
		}

		public List<string> getSnmpResult()
		{
			return ScanSnmp();
		}
	}
}
