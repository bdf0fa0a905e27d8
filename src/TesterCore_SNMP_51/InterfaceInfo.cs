using System.Collections.Generic;

namespace TesterCore_SNMP_51
{
    /// <summary>
    /// One interface as SnmpInterfaceScanner reads it: the ifTable and ifXTable columns as text, its
    /// IP address and mask, and the MAC addresses and VLANs seen on it.
    /// </summary>
    public class InterfaceInfo
    {
        public string Index { get; set; }
        public string Descr { get; set; }
        public string Type { get; set; }
        public string MTU { get; set; }
        public string Speed { get; set; }
        public string PhysAddress { get; set; }
        public string AdminStatus { get; set; }
        public string OperStatus { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string Mask { get; set; }
        public List<string> connectedDevices { get; set; }
        public List<string> vlans { get; set; }
    }
}
