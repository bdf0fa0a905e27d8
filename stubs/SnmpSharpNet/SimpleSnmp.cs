// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: community-based (v1, v2c) requests.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SnmpSharpNet
{
    public class SimpleSnmp
    {
        private readonly IPAddress address;
        private readonly string community;

        public SimpleSnmp(string host, string community)
        {
            this.community = community;
            try
            {
                address = Udp.Resolve(host);
            }
            catch (Exception)
            {
                address = null;
            }
        }

        /// <summary>Reply timeout in milliseconds.</summary>
        public int Timeout { get; set; } = 2000;

        /// <summary>True when the host resolved to an address and a community is set.</summary>
        public bool Valid
        {
            get { return address != null && !string.IsNullOrEmpty(community); }
        }

        /// <summary>
        /// Sends the Get, GetNext or GetBulk PDU and returns the reply's bindings in reply order;
        /// null on a timeout, a transport fault or an error status in the reply.
        /// </summary>
        public Dictionary<Oid, AsnType> Get(SnmpVersion version, Pdu pdu)
        {
            if (!Valid)
                return null;
            byte[] request = Ber.Tlv(0x30, Ber.Integer((int)version), Ber.Octets(Encoding.UTF8.GetBytes(community)), pdu.Encode());
            Pdu reply = null;
            try
            {
                using (var client = new UdpClient(address.AddressFamily))
                {
                    Udp.Exchange(client, new IPEndPoint(address, 161), request, Timeout, data =>
                    {
                        int pos = 0;
                        Ber.Open(data, ref pos, 0x30);
                        if (Ber.TakeInteger(data, ref pos) != (int)version)
                            return false;
                        Ber.TakeOctets(data, ref pos);
                        Pdu p = Pdu.Decode(data, ref pos);
                        if (p.Type != PduType.Response || p.RequestId != pdu.RequestId)
                            return false;
                        reply = p;
                        return true;
                    });
                }
            }
            catch (Exception)
            {
                return null;
            }
            if (reply.ErrorStatus != 0)
                return null;
            var result = new Dictionary<Oid, AsnType>();
            foreach (Vb vb in reply.VbList)
                if (!result.ContainsKey(vb.Oid))
                    result.Add(vb.Oid, vb.Value);
            return result;
        }
    }
}
