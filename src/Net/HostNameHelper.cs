namespace Rebex.Net
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Turns a host name as typed into the form DNS takes.
	/// </summary>
	internal static class HostNameHelper
	{
		/// <summary>
		/// Trims the name, drops the brackets of an IPv6 literal and converts an international
		/// name to its ASCII form.
		/// </summary>
		public static string Normalize(string hostName)
		{
			if (hostName == null)
				throw new ArgumentNullException("hostName");
			hostName = hostName.Trim();
			if (hostName.StartsWith("[", StringComparison.Ordinal) && hostName.EndsWith("]", StringComparison.Ordinal))
				return hostName.Substring(1, hostName.Length - 2);
			if (Uri.CheckHostName(hostName) != UriHostNameType.Dns)
				return hostName;
			return new IdnMapping().GetAscii(hostName);
		}
	}
}
