// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the text of an SNMPv3 Report PDU.
using System.Linq;

namespace SnmpSharpNet
{
    public static class SNMPV3ReportError
    {
        public static string TranslateError(SnmpV3Packet packet)
        {
            Vb vb = packet.Pdu.VbList.FirstOrDefault();
            if (vb == null)
                return "Empty report";
            switch (vb.Oid.ToString())
            {
                case "1.3.6.1.6.3.15.1.1.1.0": return "Unsupported security level";
                case "1.3.6.1.6.3.15.1.1.2.0": return "Not in time window";
                case "1.3.6.1.6.3.15.1.1.3.0": return "Unknown security name";
                case "1.3.6.1.6.3.15.1.1.4.0": return "Unknown engine id";
                case "1.3.6.1.6.3.15.1.1.5.0": return "Wrong digest";
                case "1.3.6.1.6.3.15.1.1.6.0": return "Decryption error";
                case "1.3.6.1.6.3.12.1.4.0": return "Unavailable context";
                case "1.3.6.1.6.3.12.1.5.0": return "Unknown context";
                default: return "Report " + vb.Oid;
            }
        }
    }
}
