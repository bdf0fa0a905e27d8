// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: SNMPv3 user, secrets and the
// agent's engine values learned by discovery.
using System;

namespace SnmpSharpNet
{
    public class SecureAgentParameters
    {
        public OctetString SecurityName { get; } = new OctetString();

        public OctetString AuthenticationSecret { get; } = new OctetString();

        public OctetString PrivacySecret { get; } = new OctetString();

        public OctetString ContextName { get; } = new OctetString();

        public AuthenticationDigests Authentication { get; set; }

        public PrivacyProtocols Privacy { get; set; }

        /// <summary>Asks the agent to answer a failed request with a Report PDU.</summary>
        public bool Reportable { get; set; } = true;

        internal byte[] EngineId = new byte[0];

        internal int EngineBoots;

        internal int EngineTime;

        internal DateTime Discovered;

        /// <summary>The agent's engine time now, counted on from the time learned by discovery.</summary>
        internal int CurrentEngineTime
        {
            get { return EngineTime + (int)(DateTime.UtcNow - Discovered).TotalSeconds; }
        }
    }
}
