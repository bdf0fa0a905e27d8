/*
 * Collects SNMP readings from one host as human-readable text lines. A scanner instance stores the
 * target address, version, security flags, credentials and timeout. Each ScanSnmp call builds a
 * fresh provider through buildProvider, can probe the host with a single Get, and then runs every
 * query in the given list (or the shared static list) in order. A Get query adds one line and a
 * Walk query adds a header line plus one tab-indented line per returned entry. Any query with no
 * usable answer adds a "No result for ..." line instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using SnmpSharpNet;
using System.Linq;

namespace TesterCore_SNMP_51
{
	public class SnmpScanner2
	{
		/// <summary>
		/// Class representing a SNMP query: OID and data.
		/// </summary>
		public class SnmpQuery
		{
			/// <summary>
			/// Get reads a single OID; Walk reads every entry under the OID and prints each one
			/// with its own key.
			/// </summary>
			public enum SnmpQueryType
			{
				Get, Walk
			}
			public Oid OID { get; set; }
			public string Description { get; set; }
			public SnmpQueryType Type { get; set; }
			/// <summary>
			/// When true, ScanSnmp prints the value's ToString directly instead of passing it
			/// through GetSnmpString, so raw byte values are not decoded as UTF-8.
			/// </summary>
			public bool IsBinary { get; set; }
			/// <summary>
			/// Not read by ScanSnmp: every entry in the list passed to it is sent whether Enabled
			/// is true or false.
			/// </summary>
			public bool Enabled { get; set; }

		}


		/// <summary>
		/// List of SNMP queries for scanning the specified device
		/// </summary>
		public static readonly List<SnmpQuery> oids = new List<SnmpQuery>() {
				new SnmpQuery(){Description="SystemObjectID", OID=new Oid("1.3.6.1.2.1.1.2.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Hostname", OID=new Oid("1.3.6.1.2.1.1.5.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Description", OID=new Oid("1.3.6.1.2.1.1.1.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Uptime", OID=new Oid("1.3.6.1.2.1.1.3.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Contact", OID=new Oid("1.3.6.1.2.1.1.4.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Location", OID=new Oid("1.3.6.1.2.1.1.6.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Networkprinter", OID=new Oid("1.3.6.1.2.1.25.3.2.1.3.1"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Printer status", OID=new Oid("1.3.6.1.2.1.43.16.5.1.2.1.1"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Printed pages", OID=new Oid("1.3.6.1.2.1.43.10.2.1.4.1.1"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="NTWorkstation", OID=new Oid("1.3.6.1.4.1.311.1.1.3.1.1"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="NTServer", OID=new Oid("1.3.6.1.4.1.311.1.1.3.1.2"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="NTDC", OID=new Oid("1.3.6.1.4.1.311.1.1.3.1.3"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 1", OID=new Oid("1.3.6.1.2.1.2.2.1.6.1"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 2", OID=new Oid("1.3.6.1.2.1.2.2.1.6.2"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 3", OID=new Oid("1.3.6.1.2.1.2.2.1.6.3"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 4", OID=new Oid("1.3.6.1.2.1.2.2.1.6.4"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 5", OID=new Oid("1.3.6.1.2.1.2.2.1.6.5"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 6", OID=new Oid("1.3.6.1.2.1.2.2.1.6.6"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 7", OID=new Oid("1.3.6.1.2.1.2.2.1.6.7"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 8", OID=new Oid("1.3.6.1.2.1.2.2.1.6.8"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="MAC 9", OID=new Oid("1.3.6.1.2.1.2.2.1.6.9"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="IpForwarding", OID=new Oid("1.3.6.1.2.1.4.1.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A0", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A1", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.1"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A2", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.2"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A3", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.3"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A4", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.4"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A5", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.5"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A6", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.6"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A7", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.7"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A8", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.8"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A9", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.9"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A1000", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.1000"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial A1001", OID=new Oid("1.3.6.1.2.1.47.1.1.1.1.11.1.1001"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial B", OID=new Oid("1.3.6.1.2.1.43.5.1.1.17.1"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial C", OID=new Oid("1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.3.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial D", OID=new Oid("1.3.6.1.4.1.1602.1.2.1.4.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial E", OID=new Oid("1.3.6.1.4.1.1602.1.2.1.8.1.3.1.1"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial F", OID=new Oid("1.3.6.1.4.1.367.3.2.1.2.1.4.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G0", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G1", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.1"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G2", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.2"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G3", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.3"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G4", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.4"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G5", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.5"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G6", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.6"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G7", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.7"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G8", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.8"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G9", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.9"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G1000", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.1000"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Serial G1001", OID=new Oid("1.3.6.1.4.1.674.10895.3000.1.2.100.8.1.4.1001"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Interfaces", OID=new Oid("1.3.6.1.2.1.2.1.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
				new SnmpQuery(){Description="Toners", OID=new Oid("1.3.6.1.2.1.43.11"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Walk, Enabled = true},
				new SnmpQuery(){Description="Toner colors", OID=new Oid("1.3.6.1.2.1.43.12"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Walk, Enabled = true},
			new SnmpQuery(){Description="Vlan hexes", OID=new Oid("1.3.6.1.2.1.17.7.1.4.2.1.4.0"), IsBinary=false, Type= SnmpQuery.SnmpQueryType.Get, Enabled = true},
			new SnmpQuery(){Description="Vlans", OID=new Oid("1.3.6.1.2.1.17.7.1.4.2.1.4.0"), IsBinary=true, Type= SnmpQuery.SnmpQueryType.Walk, Enabled = true},
			};

		/// <summary>
		/// Target host; only its string form is passed on, as the hostname for buildProvider.
		/// </summary>
		private IPAddress IP;
		/// <summary>
		/// Selects the provider in buildProvider: 1 and 2 give the community-based provider, 3 the
		/// user-based one, and any other value makes buildProvider return null.
		/// </summary>
		private byte Version;
		/// <summary>
		/// Reaches only the version 3 provider; versions 1 and 2 ignore it.
		/// </summary>
		private byte Flags;
		private string Login;
		private string Password;
		private string PrivPassword;
		/// <summary>
		/// Held in milliseconds, because the constructor multiplies the seconds argument by 1000.
		/// </summary>
		private int Timeout;
		/// <summary>
		/// When set, a host that fails the initial probe gets a single summary line instead of one
		/// line per query.
		/// </summary>
		private bool CheckFirstOid;

		/// <summary>
		/// Build a SnmpScanner with the specified parameters.
		/// </summary>
		/// <param name="ip">The IP address to scan</param>
		/// <param name="version">SNMP version (1, 2 or 3) </param>
		/// <param name="flags">SNMPv3 Security Level</param>
		/// <param name="login">SNMP login (for v1 and v2, it's the 'community')</param>
		/// <param name="timeout">Timeout (in seconds)</param>
		public SnmpScanner2(IPAddress ip, byte version, byte flags, string login, string password, string privPasswd, int timeout, bool checkFirstOid)
		{
			IP = ip;
			Version = version;
			Flags = flags;
			Login = login;
			Password = password;
			PrivPassword = privPasswd;
			// Seconds to milliseconds, e.g. 5 becomes 5000, and this is the value buildProvider
			// receives. Above int.MaxValue / 1000 (2,147,483 seconds) the product wraps to a
			// negative number in the default unchecked context, and buildProvider then rejects it.
			Timeout = timeout * 1000;
			CheckFirstOid = checkFirstOid;
		}

		/// <summary>
		/// Returns null, building nothing, when hostname or login is null, empty or whitespace,
		/// when timeout is negative, or when version is not 1, 2 or 3. For versions 1 and 2 only
		/// hostname, login and timeout reach the provider; password, privPasswd and flags matter
		/// only for version 3. The timeout is passed through unchanged, and ScanSnmp supplies it in
		/// milliseconds.
		/// </summary>
		public static SnmpProvider buildProvider(string hostname, byte version, byte flags, string login, string password, string privPasswd, int timeout)
		{
			if (string.IsNullOrWhiteSpace(hostname) || string.IsNullOrWhiteSpace(login) || timeout < 0)
				return null;
			SnmpProvider provider;
			switch (version)
			{
				case 1:
					provider = new SnmpV1V2Provider(SnmpSharpNet.SnmpVersion.Ver1, hostname, login, timeout);
					break;
				case 2:
					provider = new SnmpV1V2Provider(SnmpSharpNet.SnmpVersion.Ver2, hostname, login, timeout);
					break;
				case 3:
					provider = new SnmpV3Provider(hostname, login, password, privPasswd, flags, timeout);
					break;
				default:
					return null;
			}

			//Try to connect
			bool test = provider.Valid;

			// The Valid property has been read and its value discarded; the provider is returned
			// whether that value was true or false.
			return provider;
		}

		/// <summary>
		/// Scan a host for SNMP data
		/// </summary>
		/// <returns>List of OIDs results for IP: if no response, it will not contain any values.</returns>
		public List<string> ScanSnmp()
		{
			// Uses the shared static query list, so any change made to that list or to its entries
			// affects every scanner.
			return ScanSnmp(SnmpScanner2.oids);
		}
		/// <summary>
		/// Builds a new provider on every call and returns the lines in query order. The probe
		/// below reads the same OID as the first entry of the static list.
		/// </summary>
		public List<string> ScanSnmp(List<SnmpQuery> queries)
		{
			//Open socket for target address:port
			SnmpSharpNet.AsnType oid = null;
			// A null result here makes the probe's Get call throw inside the try block, and that
			// counts as no answer from the host.
			SnmpProvider provider = SnmpScanner2.buildProvider(IP.ToString(), Version, Flags, Login, Password, PrivPassword, Timeout);
			List<string> data = new List<string>();

			//First OID: The one for describing the hardware, as it should always respond if the previous call succeeded
			try
			{
				// A null result or an exception from this probe is treated the same way, as an
				// unreachable or non-responding host. With CheckFirstOid set, either way the scan falls through to the
				// single "No result for all OIDs." line.
				oid = provider.Get("1.3.6.1.2.1.1.2.0", "");
			}
			catch
			{
			}

			// When CheckFirstOid is false, the probe result is ignored and every query is sent.
			// When it is true, a host that does not answer the probe gets only the "No result for
			// all OIDs." line.
			if (!CheckFirstOid || oid != null)
			{
				// An empty query list is only reported once the host has answered the probe, or
				// when the check is off.
				if (queries.Count == 0)
				{
					data.Add("No OIDs selected");
					return data;
				}

				// The count is read once, before the first iteration.
				for (int i = 0, n = queries.Count; i < n; i++)
				{
					SnmpQuery query = queries[i];
					switch (query.Type)
					{

						case (SnmpQuery.SnmpQueryType.Get):
							AsnType oidValue = provider.Get(query.OID.ToString(), "");
							// Counts as no answer when the value is null, when its ToString is
							// empty or whitespace, or when that text reads "null" in any case once
							// trimmed. For example, " NULL " produces the "No result for ..."
							// line.
							if (oidValue == null || string.IsNullOrWhiteSpace(oidValue.ToString()) || oidValue.ToString().Trim().ToLowerInvariant() == "null")
							{
								data.Add("No result for " + query.Description + " (" + query.OID + ")");
							}
							else
							{
								// For example, a Hostname answer becomes the line "Hostname: "
								// followed by the decoded text.
								string dataValue = query.IsBinary ? oidValue.ToString() : SnmpScanner2.GetSnmpString(oidValue);
								data.Add(query.Description +": " + dataValue);

							}
							break;
						case (SnmpQuery.SnmpQueryType.Walk):

							var values = provider.Walk(query.OID, "",20); 
							// A walk counts as empty when nothing came back or when its only entry
							// reads "null". With two or more entries every one is printed, even an
							// entry that reads "null".
							if (values == null || values.Count == 0|| (values.Count==1 && values.Values.First().ToString().Trim().ToLowerInvariant()=="null"))
							{
								data.Add("No result for " + query.Description + " (" + query.OID + ")");
							}
							else
							{
								// This header line ends with ": " and is followed by one
								// tab-prefixed "key: value" line per entry, so a single Walk can
								// add many lines.
								data.Add(query.Description + ": ");
								foreach (var entry in values)
								{
									var entryValue = entry.Value;
									string entryData = query.IsBinary ? entryValue.ToString() : SnmpScanner2.GetSnmpString(entryValue);
									data.Add("\t" + entry.Key.ToString() + ": " + entryData);
								}
								
							}
							break;
						default:
							// Reached only when Type holds an integer outside the two enum
							// members, which a cast to the enum type allows.
							data.Add("Invalid query type for " + query.Description + " (" + query.OID + ")");
							break;
					}
				}
			}
			else
			{
				// Also the outcome when buildProvider returned null and CheckFirstOid is set.
				data.Add("No result for all OIDs.");
			}
			return data;
		}

		/// <summary>
		/// Returns "" for null input, and also when the resulting text equals "null" in any case.
		/// An OctetString's bytes are copied one by one into an array of exactly Length bytes
		/// (Length - 1 + 1) and decoded as UTF-8, with invalid sequences replaced rather than
		/// thrown. Any other value type uses its own ToString.
		/// </summary>
		static string GetSnmpString(AsnType oid)//um, returns a UTF8 encoded string
		{
			System.Text.UTF8Encoding utf8 = new UTF8Encoding();
			if (oid == null)
				return "";
			else
			{
				// Snmp provides a way to extract raw data
				string dataValue;
				if (oid is OctetString)
				{
					byte[] t = new byte[((OctetString)oid).Length - 1 + 1];
					for (int k = 0; k <= ((OctetString)oid).Length - 1; k++)
					{
						t[k] = ((OctetString)oid)[k];
					}
					dataValue = utf8.GetString(t);
				}
				else
				{
					dataValue = oid.ToString();
				}

				// For example, an OctetString holding the bytes of "NULL" decodes to "NULL" and is
				// returned as "".
				if (dataValue.ToLowerInvariant() == "null")
					dataValue = "";
				return dataValue;
			}
		}
	}
}
