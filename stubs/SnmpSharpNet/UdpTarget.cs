// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: SNMPv3 engine discovery and
// requests to one agent on UDP port 161.
using System;
using System.Net;
using System.Net.Sockets;

namespace SnmpSharpNet
{
    public class UdpTarget : IDisposable
    {
        private static readonly Random random = new Random();
        private readonly IPEndPoint agent;
        private readonly UdpClient client;

        public UdpTarget(IPAddress address)
        {
            agent = new IPEndPoint(address, 161);
            client = new UdpClient(address.AddressFamily);
        }

        /// <summary>Reply timeout in milliseconds.</summary>
        public int Timeout { get; set; } = 2000;

        /// <summary>Learns the agent's engine id, boots and time into the parameters; throws on a timeout.</summary>
        public bool Discovery(SecureAgentParameters param)
        {
            SnmpV3Packet reply = Exchange(new Pdu(PduType.Get), param, true);
            if (reply.EngineId.Length == 0)
                return false;
            param.EngineId = reply.EngineId;
            param.EngineBoots = reply.EngineBoots;
            param.EngineTime = reply.EngineTime;
            param.Discovered = DateTime.UtcNow;
            return true;
        }

        /// <summary>Sends the PDU with the parameters' security and returns the reply; throws on a timeout.</summary>
        public SnmpV3Packet Request(Pdu pdu, SecureAgentParameters param)
        {
            return Exchange(pdu, param, false);
        }

        private SnmpV3Packet Exchange(Pdu pdu, SecureAgentParameters param, bool discovery)
        {
            int messageId;
            lock (random)
                messageId = random.Next(1, int.MaxValue);
            SnmpV3Packet reply = null;
            Udp.Exchange(client, agent, SnmpV3Packet.Encode(pdu, param, messageId, discovery), Timeout, data =>
            {
                SnmpV3Packet packet = SnmpV3Packet.Decode(data, param);
                if (packet.MessageId != messageId)
                    return false;
                reply = packet;
                return true;
            });
            return reply;
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
