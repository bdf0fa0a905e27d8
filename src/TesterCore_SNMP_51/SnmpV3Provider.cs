/*
 * Queries an SNMPv3 agent over UDP and returns the answered varbinds as a dictionary keyed by OID.
 * The constructor decodes one flags byte into the privacy protocol and the authentication digest,
 * and stores these with the credentials and timeout. Get runs discovery against the agent, applies
 * the credentials to the parameters, sends the PDU and builds the dictionary. It returns null on
 * exceptions, Report PDUs and most error statuses. Valid runs discovery alone as a reachability
 * check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SnmpSharpNet;

namespace TesterCore_SNMP_51
{
    class SnmpV3Provider : SnmpProvider
    {
        IPAddress ip;
        string login, authPassword, privPassword;
        AuthenticationDigests authDigest;
        PrivacyProtocols privProt;
        int timeout;

        protected override SnmpVersion version { get { return SnmpVersion.Ver3; } }

        public SnmpV3Provider(string ip, string login, string authPassword, string privPassword, byte flags,
            int timeout = 4000)
        {
            this.login = login;
            this.authPassword = authPassword;
            this.privPassword = privPassword;
            this.timeout = timeout;
            this.ip = IPAddress.Parse(ip);

            // The high nibble selects privacy, e.g. flags 0x21 gives (0x20 >> 4) = 2, AES128;
            // values 6 to 15 fall back to no privacy.
            switch ((flags & 0xF0) >> 4)
            {
                case 0: // no privacy
                    privProt = PrivacyProtocols.None;
                    break;
                case 1: // des56
                    privProt = PrivacyProtocols.DES;
                    break;
                case 2: // aes128
                    privProt = PrivacyProtocols.AES128;
                    break;
                case 3: // aes192
                    privProt = PrivacyProtocols.AES192;
                    break;
                case 4: //aes256
                    privProt = PrivacyProtocols.AES256;
                    break;
                case 5: //3des
                    privProt = PrivacyProtocols.TripleDES;
                    break;
                default:
                    privProt = PrivacyProtocols.None;
                    break;
            }

            // The low nibble selects the digest, e.g. 0x21 gives 1, MD5; values 3 to 15 mean no
            // authentication.
            switch ((flags & 0x0F))
            {
                case 0: // No authentication
                    authDigest = AuthenticationDigests.None;
                    break;
                case 1: // MD5
                    authDigest = AuthenticationDigests.MD5;
                    break;
                case 2: // SHA1
                    authDigest = AuthenticationDigests.SHA1;
                    break;
                default:
                    authDigest = AuthenticationDigests.None;
                    break;
            }
        }

        /// <summary>
        /// Copies the stored credentials and the given context into param with Reportable off; Get
        /// calls it both before and after discovery.
        /// </summary>
        void fillParams(SecureAgentParameters param, string context)
        {
            param.SecurityName.Set(login);
            param.Authentication = authDigest;
            param.AuthenticationSecret.Set(authPassword);
            param.Privacy = privProt; 
            param.PrivacySecret.Set(privPassword);
            param.Reportable = false;
            param.ContextName.Set(context);
        }
        
        public override Dictionary<Oid, AsnType> Get(Pdu pdu, string context = "")
        {
            // A non-empty context becomes a VLAN context name, e.g. "10" gives "vlan-10"; null or
            // empty passes unchanged. Recursive calls below pass the raw context so the prefix is
            // not applied twice.
            string vlanContext = string.IsNullOrEmpty(context) ? context : "vlan-" + context;
            SnmpV3Packet result = null;
            try
            {
                using (UdpTarget target = new UdpTarget(ip))
                {
                    target.Timeout = timeout;
                    SecureAgentParameters param = new SecureAgentParameters();
                    fillParams(param, vlanContext);
                    target.Discovery(param);
                    // Writes the credentials and context into param again after discovery has run,
                    // so the request goes out with them.
                    fillParams(param, vlanContext);
                    // A timeout or a reply that is not a v3 packet throws here and is caught
                    // below, giving null.
                    result = (SnmpV3Packet)target.Request(pdu, param);
                }
            }
            catch (Exception)
            {
                return null;
            }
            if (result == null)
                return null;
            // A Report PDU carries a v3 security-layer failure instead of data, so no varbinds are
            // returned.
            if (result.Pdu.Type == PduType.Report)
            {
                SNMPV3ReportError.TranslateError(result);
                return null;
            }
            
            // Error status 1 is SNMP tooBig: the reply would not fit, so a smaller request is
            // tried.
            if ((pdu.Type == PduType.Get || pdu.Type == PduType.GetBulk) &&
                result.Pdu.ErrorStatus == 1)
            {
                switch (pdu.Type)
                {
                    case PduType.Get:
                        // Splits a multi-varbind Get into one recursive Get per varbind and merges
                        // the parts, skipping null ones, so the result may be partial or empty. A
                        // single-varbind Get breaks out and builds the dictionary from the tooBig
                        // reply.
                        if (pdu.VbList.Count > 1)
                        {
                            var res = new Dictionary<Oid, AsnType>();
                            foreach (var vb in pdu.VbList)
                            {
                                var part = Get(new Pdu(new VbCollection() {vb}), context);
                                if (part != null)
                                    foreach (var kv in part)
                                        res[kv.Key] = kv.Value;
                            }
                            return res;
                        }
                        break;
                    case PduType.GetBulk:
                        // Changes the caller's PDU to GetNext before retrying; if GetNext also
                        // fails, the error branch below returns null.
                        pdu.Type = PduType.GetNext;
                        return Get(pdu, context);
                }
            }
            else if (result.Pdu.ErrorStatus != 0)
            {
                string s = "SNMP target " + ip + " has returned error code {0} on index {1}." +
                    SnmpError.ErrorMessage(result.Pdu.ErrorStatus) + result.Pdu.ErrorIndex;
                
                return null;
            }
            Dictionary<Oid, AsnType> dic = new Dictionary<Oid, AsnType>();
            // NoSuchObject and NoSuchInstance are stored as null values so the OID still appears;
            // a repeated OID makes Add throw, which is printed and keeps the first value.
            foreach (Vb v in result.Pdu.VbList)
            {
                try
                {
                    if (!(v.Value is NoSuchObject) && !(v.Value is NoSuchInstance))
                        dic.Add(v.Oid, v.Value);
                    else
                        dic.Add(v.Oid, null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            return dic;
        }

        /// <summary>
        /// Each read opens a new UDP target and does network discovery with an empty context; any
        /// exception gives false.
        /// </summary>
        public override bool Valid
        {
            get
            {
                try
                {
                    SecureAgentParameters param = new SecureAgentParameters();
                    fillParams(param, "");
                    using (var target = new UdpTarget(ip))
                    {
                        target.Timeout = timeout;
                        return target.Discovery(param);
                    }
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
