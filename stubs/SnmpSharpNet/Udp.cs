// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: one request and its reply over UDP.
using System;
using System.Net;
using System.Net.Sockets;

namespace SnmpSharpNet
{
    internal static class Udp
    {
        /// <summary>
        /// Sends the request and returns the first datagram from the agent that isReply accepts;
        /// throws TimeoutException when none comes within timeout milliseconds.
        /// </summary>
        public static byte[] Exchange(UdpClient client, IPEndPoint agent, byte[] request, int timeout, Func<byte[], bool> isReply)
        {
            client.Send(request, request.Length, agent);
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            while (true)
            {
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0)
                    throw new TimeoutException("No reply from " + agent);
                client.Client.ReceiveTimeout = left;
                IPEndPoint from = null;
                byte[] reply;
                try
                {
                    reply = client.Receive(ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                {
                    throw new TimeoutException("No reply from " + agent);
                }
                bool accepted;
                try
                {
                    accepted = from.Equals(agent) && isReply(reply);
                }
                catch (Exception)
                {
                    accepted = false; // not a well-formed reply: keep waiting
                }
                if (accepted)
                    return reply;
            }
        }

        public static IPAddress Resolve(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
                return address;
            foreach (IPAddress a in Dns.GetHostAddresses(host))
                if (a.AddressFamily == AddressFamily.InterNetwork)
                    return a;
            return null;
        }
    }
}
