/*
 * Defines SNMP access as one abstract Get that takes a PDU and an optional context, plus two
 * shared helpers: a single-OID Get, and a Walk that repeats GetNext or GetBulk requests until it
 * leaves the subtree. SnmpV1V2Provider implements Get with community strings and appends the
 * context after "@". For SNMPv1 it retries a failed request one varbind at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SnmpSharpNet;

namespace TesterCore_SNMP_51
{
    public abstract class SnmpProvider
    {
        /// <summary>
        /// Get(string) and Walk treat a null or empty result as failure.
        /// </summary>
        public abstract System.Collections.Generic.Dictionary<SnmpSharpNet.Oid, SnmpSharpNet.AsnType> Get(SnmpSharpNet.Pdu pdu, string context = "");

        protected abstract SnmpVersion version { get; }

        public abstract bool Valid
        {
            get;
        }

        /// <summary>
        /// returns null if the query is not successfull
        /// any other case returns the value of the oid
        /// </summary>
        /// <param name="oid"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public AsnType Get(string oid, string context = "")
        {
            Pdu pdu = new Pdu(PduType.Get);
            Oid soid = new Oid(oid);
            pdu.VbList.Add(soid);

            Dictionary<SnmpSharpNet.Oid, SnmpSharpNet.AsnType> res = Get(pdu, context);
            // A reply that lacks the requested OID also yields null.
            if (res == null || !res.ContainsKey(soid))
            {
                return null;
            }
            return res[soid];
        }

        public Dictionary<SnmpSharpNet.Oid, AsnType> Walk(Oid root, string context = "", int expectedSize = 20)
        {
            //there is no implementation of getbulk for SNMPv1
            Pdu pdu;
            
            // SNMPv1 pages with GetNext, one row per request. Later versions use GetBulk and ask
            // for expectedSize+1 rows, capped at 100, e.g. 20 → 21 and 500 → 100.
            if (version == SnmpVersion.Ver1)
            {
                pdu = new Pdu(PduType.GetNext);
            }
            else
            {
                int repetitions = Math.Min(expectedSize + 1, 100);

                pdu = new Pdu
                {
                    Type = PduType.GetBulk,
                    MaxRepetitions = repetitions,
                    NonRepeaters = 0
                };
            }

            Oid iterOid = (Oid) root.Clone();

            Dictionary<Oid, AsnType> ret = new Dictionary<Oid, AsnType>();

            // Each pass asks from the last OID received. The walk ends at the first reply entry
            // that is outside root's subtree, equal to the request OID, or endOfMibView.
            while(iterOid != null)
            {
                // A zero request id is left as is; any other id is raised by one before each
                // request.
                if (pdu.RequestId != 0)
                {
                    pdu.RequestId += 1; //increment the request id
                }
                pdu.VbList.Clear();
                pdu.VbList.Add(iterOid);
                Dictionary<SnmpSharpNet.Oid, SnmpSharpNet.AsnType> res = Get(pdu, context); ;
                // A null or empty reply ends the walk, and the rows collected so far are returned.
                if (res != null && res.Count > 0)
                {
                    foreach(KeyValuePair<Oid, AsnType> kv in res)
                    {
                        if (root.IsRootOf(kv.Key) && iterOid != kv.Key && kv.Value.Type != SnmpConstants.SMI_ENDOFMIBVIEW)
                        {
                            iterOid = kv.Key;

                            // A repeated OID keeps its first value.
                            if (!ret.ContainsKey(kv.Key))
                            {
                                ret.Add(kv.Key, kv.Value);
                            }
                        }
                        else
                        {
                            //last element has been handled
                            iterOid = null;
                            break;
                        }
                    }
                }
                else
                {
                    //query failed
                    break;
                }
            }

            return ret;
           

        }

        public Dictionary<SnmpSharpNet.Oid, AsnType> Walk(string root, string context = "", int expectedSize = 20)
        {
            return Walk(new Oid(root), context, expectedSize);
        }

    }

    class SnmpV1V2Provider : SnmpProvider
    {
        private readonly SnmpVersion _version;
        private int timeout;
        private String password;
        private String ip;

        protected override SnmpVersion version
        {
            get
            {
                return _version;
            }
        }

        public SnmpV1V2Provider(SnmpVersion version, String ip, String password, int timeout = 4000)
        {
            _version = version;
            this.timeout = timeout;
            this.ip = ip;
            this.password = password;
        }

        public override Dictionary<Oid, AsnType> Get(Pdu pdu, string context = "")
        {
            // A context is sent as community@context, e.g. community "c" and VLAN "10" give
            // "c@10".
            string passw = String.IsNullOrWhiteSpace(context) ? password : (password + "@" + context);
            SimpleSnmp snmp = new SimpleSnmp(ip, passw);
            snmp.Timeout = timeout;
            Dictionary<Oid, AsnType> res = snmp.Get(version, pdu);
            // Only SNMPv1 failures are retried; other versions return the library result as is,
            // null included.
            if (res != null || version != SnmpVersion.Ver1)
            {
                return res;
            }
            else
            {
                //issue the single OID get queries
                //we have to handle non-existing oids
                bool success = false;

                res = new Dictionary<Oid, AsnType>();

                // Each varbind is sent alone in a copy of the request, so one missing OID cannot
                // fail the rest. Missing OIDs map to null, and null is returned only when none
                // succeeded.
                Pdu qpdu = (Pdu)pdu.Clone();

                foreach (Vb vb in pdu)
                {
                    qpdu.VbList.Clear();
                    qpdu.VbList.Add(vb);

                    Dictionary<Oid, AsnType> pres = snmp.Get(version, qpdu);

                    if (pres != null && pres.ContainsKey(vb.Oid))
                    {
                        res.Add(vb.Oid, pres[vb.Oid]);
                        success = true;
                    }
                    else
                    {
                        res.Add(vb.Oid, null);
                    }
                }

                if (!success)
                {
                    return null;
                }
                else
                {
                    return res;
                }
            }
        }

        
        /// <summary>
        /// Checks with the plain community, never with a context, and builds a new client on every
        /// read.
        /// </summary>
        public override bool Valid
        {
            get {
                SnmpSharpNet.SimpleSnmp snmp = new SimpleSnmp(ip, password);
                snmp.Timeout = timeout;
                return snmp.Valid;
            }
        }
    }
}
