/*
 * Builds a list of a device's network interfaces over SNMP and tags each one with the MAC
 * addresses seen behind it, its VLAN names, and an IP address and mask. GetInterfaces first reads
 * VLAN names. For each VLAN it walks the bridge forwarding tables keyed by MAC, merges the two
 * table variants and reads the bridge-port-to-interface mapping. When no VLANs are found it does
 * this once, without a context. It then reads the interface columns and IP rows and joins
 * everything by interface index. In the no-VLAN case it also derives VLAN membership from per-VLAN
 * port bitmaps. Every read goes through the SnmpProvider passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SnmpSharpNet;
using System.Globalization;

namespace TesterCore_SNMP_51
{
    public class SnmpInterfaceScanner
    {
        /// <summary>
        /// Source of every SNMP read; calls pass a VLAN key as the context when reading per-VLAN
        /// tables.
        /// </summary>
        private readonly SnmpProvider provider;

        public SnmpInterfaceScanner(SnmpProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Walked without context to get VLAN keys (the last OID arc) and names; an empty result
        /// sends GetInterfaces down the single-table path.
        /// </summary>
        private const string oidVLanNames = "1.3.6.1.4.1.9.9.46.1.3.1.1.4";

        private const string oidInterfaces = "1.3.6.1.2.1.2.2.1";
        private const string oidInterfacesExtension = "1.3.6.1.2.1.31.1.1.1";
        /// <summary>
        /// Rows of these tables are keyed by a MAC encoded in the last six OID arcs; see
        /// macArrayToLong.
        /// </summary>
        private const string oidMacs = "1.3.6.1.2.1.17.4.3.1.1";
        private const string oidBridgePorts = "1.3.6.1.2.1.17.4.3.1.2";

        private const string oidMacsQ = "1.3.6.1.2.1.17.7.1.2.2.1.1";
        /// <summary>
        /// oidBridgePortsQ is walked the same way as oidBridgePorts, but it only fills in MACs that
        /// oidBridgePorts lacks.
        /// </summary>
        private const string oidBridgePortsQ = "1.3.6.1.2.1.17.7.1.2.2.1.2";

        /// <summary>
        /// Maps a bridge port number (the last arc) to an interface index; its values are compared
        /// with InterfaceInfo.Index as strings.
        /// </summary>
        private const string oidMapping = "1.3.6.1.2.1.17.1.4.1.2";


        /// <summary>
        /// Same as the overload below, with the log discarded.
        /// </summary>
        public List<InterfaceInfo> GetInterfaces()
        {
            List<string> logging;
            return GetInterfaces(out logging);
        }

        /// <summary>
        /// Log lines carry local time; a VLAN whose probe gets no reply logs "processing" but no
        /// "done" line.
        /// </summary>
        public List<InterfaceInfo> GetInterfaces(out List<string> logging)
        {
            logging = new List<string>();
            Dictionary<string, string> vlans = readTableByIndex(oidVLanNames);
            // macs maps the MAC as a 48-bit number to its display string. bridgePorts maps a VLAN
            // key to (MAC number to bridge port). mapping maps a VLAN key to (bridge port to
            // interface index).
            Dictionary<ulong, string> macs = new Dictionary<ulong, string>();
            Dictionary<string, Dictionary<ulong, string>> bridgePorts = new Dictionary<string, Dictionary<ulong, string>>();
            Dictionary<string, Dictionary<string, string>> mapping = new Dictionary<string, Dictionary<string, string>>();

            if (vlans.Count != 0)
            {
                for (int i = 0; i < vlans.Count; i++)
                {
                    KeyValuePair<string, string> pair = vlans.ElementAt(i);
                    string key = pair.Key;
                    logging.Add(DateTime.Now + " - processing vlan " + key);
                    // An entry whose key is the literal text "Null" gets no tables at all.
                    if (key == "Null")
                    {
                        logging.Add(DateTime.Now + " - skipping vlan " + key);
                        continue;
                    }

                    // GetNext probe under this VLAN's context; a null or empty reply skips the
                    // VLAN, and the join below then ignores it because bridgePorts has no entry
                    // for it.
                    Pdu pdu = new Pdu(PduType.GetNext);
                    pdu.VbList.Add("1");
                    Dictionary<SnmpSharpNet.Oid, AsnType> result = provider.Get(pdu,key);

                    if (result == null || result.Count == 0)
                    {
                        continue;
                    }

                    // A MAC present in both tables keeps the port from oidBridgePorts.
                    Dictionary<ulong, string> bridgeport = readTableByOid(oidBridgePorts, key);
                    Dictionary<ulong, string> bportword = readTableByOid(oidBridgePortsQ,key);
                    foreach (KeyValuePair<ulong, string> bp in bportword)
                    {
                        if (!bridgeport.ContainsKey(bp.Key))
                        {
                            bridgeport.Add(bp.Key, bp.Value);
                        }
                    }


                    bridgePorts.Add(key, bridgeport);

                    // macs is shared across VLANs, so the first VLAN that reports a MAC fixes its
                    // display string.
                    foreach (KeyValuePair<ulong, string> mvord in readTableByOid(oidMacs, key))
                    {

                        if (!macs.ContainsKey(mvord.Key))
                        {
                            macs.Add(mvord.Key, mvord.Value);
                        }
                    }

                    // MACs seen only in the port tables still get a string built from the numeric
                    // key, e.g. 0x001A2B3C4D5E gives "00:1A:2B:3C:4D:5E".
                    foreach (KeyValuePair<ulong, string> bp in bridgeport)
                    {
                        if (!macs.ContainsKey(bp.Key))
                        {
                            macs.Add(bp.Key, macLongToString(bp.Key));
                        }
                    }

                    Dictionary<string, string> map = readTableByIndex(oidMapping, key);
                    mapping.Add(key, map);

                    logging.Add(DateTime.Now + " - done with vlan " + key);
                }
            }
            else
            {
                // Marks the single-table case with key "1" and a null name; the null later
                // triggers the bitmap step and keeps this entry out of the interfaces' VLAN lists.
                vlans["1"] = null;
                // Same merge as in the loop above, but walked without a context.
                Dictionary<ulong, string> bridgeport = readTableByOid(oidBridgePorts);
                Dictionary<ulong, string> bportword = readTableByOid(oidBridgePortsQ);
                foreach (KeyValuePair<ulong, string> bp in bportword)
                {
                    if (!bridgeport.ContainsKey(bp.Key))
                    {
                        bridgeport.Add(bp.Key, bp.Value);
                    }
                }

                bridgePorts.Add("1", bridgeport);

                foreach (KeyValuePair<ulong, string> mvord in readTableByOid(oidMacs))
                {

                    if (!macs.ContainsKey(mvord.Key))
                    {
                        macs.Add(mvord.Key, mvord.Value);
                    }
                }

                foreach (KeyValuePair<ulong, string> bp in bridgeport)
                {
                    if (!macs.ContainsKey(bp.Key))
                    {
                        macs.Add(bp.Key, macLongToString(bp.Key));
                    }
                }

                Dictionary<string, string> map = readTableByIndex(oidMapping);
                mapping.Add("1", map);
            }

            // Interfaces and IP rows are read once, after all bridge data has been collected.
            List<InterfaceInfo> interfaces = getInterfaces();

            List<IPInfo> ips = getIPs();

            foreach (InterfaceInfo interf in interfaces)
            {
                interf.connectedDevices = new List<string>();
                interf.vlans = new List<string>();

                foreach (KeyValuePair<string, string> vlanPair in vlans)
                {
                    if (!bridgePorts.ContainsKey(vlanPair.Key))
                    {
                        continue;
                    }

                    foreach (KeyValuePair<ulong, string> macport in bridgePorts[vlanPair.Key])
                    {
                        // A MAC belongs to this interface only when its bridge port maps, within
                        // the same VLAN, to this interface's index, e.g. MAC → port "3",
                        // mapping["3"] == "10" and Index "10".
                        if (mapping.ContainsKey(vlanPair.Key) && mapping[vlanPair.Key].ContainsKey(macport.Value) && 
                            macs.ContainsKey(macport.Key) && mapping[vlanPair.Key][macport.Value] == interf.Index)
                        {
                            //connect mac address
                            if (!interfaces.Any(interf2 => interf2.PhysAddress == macs[macport.Key]))
                            {
                                // Reached only when the MAC equals no scanned interface's
                                // PhysAddress, so the device's own ports are not listed; a MAC
                                // found under several VLANs can be added more than once.
                                interf.connectedDevices.Add(macs[macport.Key]);
                            }


                            //connect vlan
                            if (vlanPair.Value != null && !interf.vlans.Contains(vlanPair.Value))
                            {
                                // Null names from the single-table case are never added, and each
                                // name is added once by this step.
                                interf.vlans.Add(vlanPair.Value);
                            }

                        }

                    }
                    
                }

                //connect ip
                foreach (IPInfo ip in ips)
                {
                    // If several IP rows share this index, the last one read wins.
                    if (ip.IfIndex == interf.Index)
                    {
                        interf.IpAddress = ip.IP;
                        interf.Mask = ip.SubNet;
                    }
                }
            }


            //DETERMINE INTERFACE VLAN SET

            if (vlans.Count == 1 && vlans.Values.First() == null)
            {
                Dictionary<string, string> mvlans = readTableByIndex("1.3.6.1.2.1.17.7.1.4.3.1.1");
                // Port bitmaps are keyed by VLAN id (the last arc), and names come from mvlans; an
                // id with no name becomes "Vlan <id>".
                Dictionary<string, string> ports = readTableByIndex("1.3.6.1.2.1.17.7.1.4.2.1.4");

                foreach (KeyValuePair<string, string> pair in ports)
                {
                    string vlanName;
                    if (mvlans.ContainsKey(pair.Key))
                    {
                        vlanName = mvlans[pair.Key];
                    }
                    else
                    {
                        vlanName = "Vlan " + pair.Key;
                    }

                    // Bit 7 of byte i stands for port 8*i+1, so "40 01" sets ports 2 and 16; the
                    // port number is compared as a string with InterfaceInfo.Index.
                    string[] bitmap = pair.Value.Trim().Split(' ');
                    
                    for (int i = 0; i < bitmap.Length; i++)
                    {
                        // A token that is not hex, such as an empty one from two adjacent spaces,
                        // makes byte.Parse throw out of GetInterfaces.
                        byte bmi = byte.Parse(bitmap[i], System.Globalization.NumberStyles.HexNumber);
                        for (int k = 0; k < 8; k++)
                        {
                            if ((bmi & (1 << (7 - k))) != 0)
                            {
                                string index = (8 * i + k + 1) + "";
                                foreach (InterfaceInfo interf in interfaces)
                                {
                                    if (interf.Index == index)
                                    {
                                        // No duplicate check here, so a name already added can be
                                        // added again.
                                        interf.vlans.Add(vlanName);
                                    }
                                }
                            }
                        }
                    }
                }
                
            }



            return interfaces;


        }

        /// <summary>
        /// Reads the index column first and uses its row count as the expected size for the other
        /// columns. Columns are matched to interfaces by position, and values past the index count
        /// are dropped.
        /// </summary>
        private List<InterfaceInfo> getInterfaces()
        {
            //read the indexes
            List<InterfaceInfo> interfaces = readTable("1.3.6.1.2.1.2.2.1.1").Select(ip1 => new InterfaceInfo { Index = ip1 }).ToList();

            int size = interfaces.Count;

            // With no index rows, one Get of the bare column is tried. A null reply makes ToString
            // throw; the catch falls through, and the column reads below then find no interfaces
            // to fill.
            if (size <= 0)
            {
                //no interface information
                try
                {
                    string pa = provider.Get("1.3.6.1.2.1.2.2.1.6").ToString();
                    // An empty reply, or the text "null", leaves the list empty.
                    if (!string.IsNullOrWhiteSpace(pa) && pa.Trim().ToLowerInvariant() != "null")
                    {
                        interfaces.Add(new InterfaceInfo { PhysAddress = pa });
                    }

                    return interfaces;
                }
                catch (Exception)
                {
                    //fall back to reading the tables
                }
            }

            List<string> descriptions = readTable("1.3.6.1.2.1.2.2.1.2", size);

            for (int k = 0; k < descriptions.Count; k++)
            {
                if (k < interfaces.Count)
                {
                    interfaces[k].Descr = descriptions[k];
                }
            }

            List<string> types = readTable("1.3.6.1.2.1.2.2.1.3", size);
            for (int k = 0; k < types.Count; k++)
            {
                if (k < interfaces.Count)
                {
                    interfaces[k].Type = types[k];
                }
            }

            List<string> mtus = readTable("1.3.6.1.2.1.2.2.1.4", size);
            for (int k = 0; k < mtus.Count; k++)
            {
                if (k < interfaces.Count)
                {
                    interfaces[k].MTU = mtus[k];
                }
            }

            List<string> speeds = readTable("1.3.6.1.2.1.2.2.1.5", size);
            for (int k = 0; k < speeds.Count; k++)
            {
                if (k < interfaces.Count)
                {
                    interfaces[k].Speed = speeds[k];
                }
            }

            List<string> physAdresses = readTable("1.3.6.1.2.1.2.2.1.6", size);
            for (int k = 0; k < physAdresses.Count; k++)
            {
                if (k < interfaces.Count)
                {
                    interfaces[k].PhysAddress = physAdresses[k];
                }
            }

            List<string> adminStatuses = readTable("1.3.6.1.2.1.2.2.1.7", size);
            for (int k = 0; k < adminStatuses.Count; k++)
            {
                if (k < interfaces.Count)
                {
                    interfaces[k].AdminStatus = adminStatuses[k];
                }
            }

            List<string> operStatus = readTable("1.3.6.1.2.1.2.2.1.8", size);
            for (int k = 0; k < operStatus.Count; k++)
            {
                if (k < interfaces.Count)
                {
                    interfaces[k].OperStatus = operStatus[k];
                }
            }

            //extend the interface information with more detailed information

            List<string> aliases = readTable("1.3.6.1.2.1.31.1.1.1.18", size);
            for (int k = 0; k < aliases.Count; k++)
            {
                if (k < interfaces.Count)
                {
                    interfaces[k].Alias = aliases[k];
                }
            }

            List<string> names = readTable("1.3.6.1.2.1.31.1.1.1.1", size);
            for (int i = 0; i < names.Count; i++)
            {
                if (i < interfaces.Count)
                {
                    interfaces[i].Name = names[i];
                }
            }

            foreach (InterfaceInfo interf in interfaces)
            {
                // An address that reads exactly as this string is re-read with a single Get on the
                // interface's own index; a null reply there throws.
                if (interf.PhysAddress == "00 01 00 00 00 00")
                {
                    AsnType info = provider.Get("1.3.6.1.2.1.2.2.1.6." + interf.Index);
                    interf.PhysAddress = info.ToString();
                }
            }

            return interfaces;

        }

        /// <summary>
        /// Rows are built from the address column, and the index and mask columns are then assigned
        /// by position, assuming every walk returns rows in the same order.
        /// </summary>
        private List<IPInfo> getIPs()
        {
            List<IPInfo> ips = readTable("1.3.6.1.2.1.4.20.1.1").Select(ip1 => new IPInfo() { IP = ip1}).ToList();

            List<string> interfaceIndexes = readTable("1.3.6.1.2.1.4.20.1.2",ips.Count);

            for (int i = 0; i < interfaceIndexes.Count; i++)
            {
                ips[i].IfIndex = interfaceIndexes[i];
            }

            List<string> subnets = readTable("1.3.6.1.2.1.4.20.1.3",ips.Count);

            for (int i = 0; i < subnets.Count; i++)
            {
                ips[i].SubNet = subnets[i];
            }

            return ips;
        }

        /// <summary>
        /// Returns only the values of a context-free walk, in the order the result dictionary
        /// yields them; expectedSize only sizes GetBulk requests.
        /// </summary>
        private List<string> readTable(string oid, int expectedSize = 20)
        {
            return provider.Walk(oid,"",expectedSize).Values.Select(value => value.ToString()).ToList();
        }

        /// <summary>
        /// Keys each value by its last OID arc; a later row with the same arc replaces an earlier
        /// one only when the earlier value is blank or "null".
        /// </summary>
        private Dictionary<string, string> readTableByIndex(string oid, string vlan = "")
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            Dictionary<SnmpSharpNet.Oid, AsnType> result = provider.Walk(oid,vlan,20);
            foreach (KeyValuePair<SnmpSharpNet.Oid, AsnType> kv in result)
            {
                uint[] targetOid = kv.Key.ToArray();
                string index = targetOid[targetOid.Length-1].ToString(CultureInfo.InvariantCulture);

                //only overwrite entries that are missing, empty or hold NULL info
                if(!ret.ContainsKey(index) || string.IsNullOrWhiteSpace(ret[index]) || ret[index].Trim().ToLowerInvariant() == "null")
                {
                    ret[index] = kv.Value.ToString();
                }
            }

            return ret;
        }

        /// <summary>
        /// Keys rows by the MAC in their last six arcs; rows with four or fewer arcs are skipped,
        /// and the first row for each MAC wins.
        /// </summary>
        private Dictionary<ulong, string> readTableByOid(string oid, string vlan = "")
        {
            Dictionary<ulong, string> ret = new Dictionary<ulong, string>();

            Dictionary<SnmpSharpNet.Oid, AsnType> result = provider.Walk(oid,vlan,20);
            foreach (KeyValuePair<SnmpSharpNet.Oid, AsnType> kv in result)
            {
                uint[] targetOid = kv.Key.ToArray();

                if (targetOid.Length <= 4)
                {
                    continue;
                }

                ulong index = macArrayToLong(targetOid);

                if(!ret.ContainsKey(index))
                {
                    ret.Add(index, kv.Value.ToString());
                }
            }

            return ret;
        }

        /// <summary>
        /// Packs the last six arcs big-endian into 48 bits, e.g. arcs …0.26.43.60.77.94 give
        /// 0x001A2B3C4D5E; each arc is assumed to be below 256.
        /// </summary>
        private static ulong macArrayToLong(uint[] uid)
        {

            return ((ulong)uid[uid.Length - 6] << 40) +
            ((ulong)uid[uid.Length - 5] << 32) +
            ((ulong)uid[uid.Length - 4] << 24) +
            ((ulong)uid[uid.Length - 3] << 16) +
            ((ulong)uid[uid.Length - 2] << 8) +
            uid[uid.Length - 1];
        }

        /// <summary>
        /// Builds the string from the low byte up, prepending each byte in uppercase hex with a
        /// colon. A byte up to 0xF gets a leading zero, and the trailing colon is trimmed.
        /// </summary>
        private static string macLongToString(ulong mac)
        {
            string s = "";

            for (int i = 0; i < 6; i++)
            {
                int lb = (int)(mac & 0xFF);
                s = (lb.ToString("X")) + ":" + s;

                if (lb <= 0xf)
                {
                    s = "0" + s;
                }

                mac >>= 8;
            }

            s = s.TrimEnd(':');

            return s;
        }

        /// <summary>
        /// Appends entries of from that lie past the end of into; at shared positions it overwrites
        /// only blank or "null" entries.
        /// </summary>
        private static void mergeInto(List<string> into, List<string> from)
        {
            for (int i = 0; i < from.Count; i++)
            {
                if (i >= into.Count)
                {
                    into.Add(from[i]);
                }
                else if(string.IsNullOrWhiteSpace(into[i]) || into[i].Trim().ToLowerInvariant() == "null")
                {
                    //do only override if empty or contains null
                    into[i] = from[i];
                }
            }
        }

        /// <summary>
        /// Walks a fixed OID without context and keys each value by the full OID string, not by its
        /// last arc.
        /// </summary>
        public static Dictionary<string,string> scanVlans(SnmpProvider prov)
        {
            Dictionary<SnmpSharpNet.Oid, AsnType> result = prov.Walk("1.3.6.1.2.1.17.7.1.4.2.1.4.0");

            Dictionary<string, string> ret = new Dictionary<string, string>();
            foreach (var kv in result)
            {
                ret[kv.Key.ToString()] = kv.Value.ToString();
            }

            return ret;

        }

        /// <summary>
        /// One IP address row; IfIndex is matched against InterfaceInfo.Index, and ToString returns
        /// the address.
        /// </summary>
        private class IPInfo
        {
            public String IP { get; set; }
            public String SubNet { get; set; }
            public String IfIndex { get; set; }

            public override string ToString()
            {
 	             return IP;
            }
        }
    }
}
