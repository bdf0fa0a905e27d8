// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: an SNMPv3 message with the
// user-based security model, encoded, authenticated and encrypted, or decoded, verified and decrypted.
using System;
using System.IO;
using System.Linq;

namespace SnmpSharpNet
{
    public class SnmpV3Packet
    {
        public Pdu Pdu { get; private set; }

        internal int MessageId;

        internal byte[] EngineId;

        internal int EngineBoots;

        internal int EngineTime;

        /// <summary>Encodes the PDU; a discovery message goes out with no user, engine or security.</summary>
        internal static byte[] Encode(Pdu pdu, SecureAgentParameters p, int messageId, bool discovery)
        {
            var none = new byte[0];
            bool auth = !discovery && p.Authentication != AuthenticationDigests.None;
            bool priv = auth && p.Privacy != PrivacyProtocols.None;
            byte flags = (byte)((auth ? 1 : 0) | (priv ? 2 : 0) | (discovery || p.Reportable ? 4 : 0));
            byte[] engineId = discovery ? none : p.EngineId;
            int boots = discovery ? 0 : p.EngineBoots;
            int time = discovery ? 0 : p.CurrentEngineTime;
            byte[] data = Ber.Tlv(0x30, Ber.Octets(engineId), Ber.Octets(discovery ? none : p.ContextName.ToArray()), pdu.Encode());
            byte[] salt = none;
            if (priv)
                data = Ber.Octets(Usm.Encrypt(p, data, boots, time, out salt));
            byte[] security = Ber.Tlv(0x30, Ber.Octets(engineId), Ber.Integer(boots), Ber.Integer(time),
                Ber.Octets(discovery ? none : p.SecurityName.ToArray()), Ber.Octets(new byte[auth ? 12 : 0]), Ber.Octets(salt));
            byte[] message = Ber.Tlv(0x30, Ber.Integer(3),
                Ber.Tlv(0x30, Ber.Integer(messageId), Ber.Integer(65507), Ber.Octets(new[] { flags }), Ber.Integer(3)),
                Ber.Octets(security), data);
            if (auth)
            {
                int length;
                int at = AuthenticationParameters(message, out length);
                Usm.Digest(p, p.EngineId, message).CopyTo(message, at);
            }
            return message;
        }

        /// <summary>Where the authentication parameters of the message lie.</summary>
        private static int AuthenticationParameters(byte[] m, out int length)
        {
            int pos = 0;
            byte tag;
            Ber.Open(m, ref pos, 0x30);
            Ber.TakeInteger(m, ref pos);
            Ber.Take(m, ref pos, out tag);
            Ber.Open(m, ref pos, 0x04);
            Ber.Open(m, ref pos, 0x30);
            Ber.TakeOctets(m, ref pos);
            Ber.TakeInteger(m, ref pos);
            Ber.TakeInteger(m, ref pos);
            Ber.TakeOctets(m, ref pos);
            length = Ber.Open(m, ref pos, 0x04);
            return pos;
        }

        /// <summary>Decodes a reply; throws when its digest is wrong or it can't be decrypted.</summary>
        internal static SnmpV3Packet Decode(byte[] m, SecureAgentParameters p)
        {
            var packet = new SnmpV3Packet();
            int pos = 0;
            Ber.Open(m, ref pos, 0x30);
            if (Ber.TakeInteger(m, ref pos) != 3)
                throw new InvalidDataException("Not an SNMPv3 message");
            Ber.Open(m, ref pos, 0x30);
            packet.MessageId = (int)Ber.TakeInteger(m, ref pos);
            Ber.TakeInteger(m, ref pos);
            byte flags = Ber.TakeOctets(m, ref pos)[0];
            Ber.TakeInteger(m, ref pos);
            Ber.Open(m, ref pos, 0x04);
            Ber.Open(m, ref pos, 0x30);
            packet.EngineId = Ber.TakeOctets(m, ref pos);
            packet.EngineBoots = (int)Ber.TakeInteger(m, ref pos);
            packet.EngineTime = (int)Ber.TakeInteger(m, ref pos);
            Ber.TakeOctets(m, ref pos);
            byte[] digest = Ber.TakeOctets(m, ref pos);
            byte[] salt = Ber.TakeOctets(m, ref pos);
            if ((flags & 1) != 0)
            {
                int length;
                var zeroed = (byte[])m.Clone();
                Array.Clear(zeroed, AuthenticationParameters(m, out length), length);
                if (!Usm.Digest(p, packet.EngineId, zeroed).SequenceEqual(digest))
                    throw new InvalidDataException("Wrong digest in the SNMPv3 reply");
            }
            byte[] scoped = m;
            if ((flags & 2) != 0)
            {
                scoped = Usm.Decrypt(p, packet.EngineId, Ber.TakeOctets(m, ref pos), packet.EngineBoots, packet.EngineTime, salt);
                pos = 0;
            }
            Ber.Open(scoped, ref pos, 0x30);
            Ber.TakeOctets(scoped, ref pos);
            Ber.TakeOctets(scoped, ref pos);
            packet.Pdu = Pdu.Decode(scoped, ref pos);
            return packet;
        }
    }
}
