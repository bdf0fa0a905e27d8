// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: a protocol data unit.
using System;
using System.Collections;
using System.Collections.Generic;

namespace SnmpSharpNet
{
    public class Pdu : IEnumerable<Vb>
    {
        private static readonly Random random = new Random();

        public Pdu() : this(PduType.Get)
        {
        }

        public Pdu(PduType type)
        {
            Type = type;
            VbList = new VbCollection();
            lock (random)
                RequestId = random.Next(1, int.MaxValue);
        }

        public Pdu(VbCollection vbs) : this()
        {
            foreach (Vb vb in vbs)
                VbList.Add(vb);
        }

        public PduType Type { get; set; }

        public int RequestId { get; set; }

        public VbCollection VbList { get; private set; }

        /// <summary>GetBulk only; sent in the place of the error status.</summary>
        public int NonRepeaters { get; set; }

        /// <summary>GetBulk only; sent in the place of the error index.</summary>
        public int MaxRepetitions { get; set; }

        public int ErrorStatus { get; set; }

        public int ErrorIndex { get; set; }

        public object Clone()
        {
            var pdu = new Pdu(VbList) { Type = Type, RequestId = RequestId, NonRepeaters = NonRepeaters, MaxRepetitions = MaxRepetitions, ErrorStatus = ErrorStatus, ErrorIndex = ErrorIndex };
            return pdu;
        }

        public IEnumerator<Vb> GetEnumerator()
        {
            return VbList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal byte[] Encode()
        {
            bool bulk = Type == PduType.GetBulk;
            var vbs = new List<byte>();
            foreach (Vb vb in VbList)
                vbs.AddRange(vb.Encode());
            return Ber.Tlv((byte)Type, Ber.Integer(RequestId), Ber.Integer(bulk ? NonRepeaters : ErrorStatus),
                Ber.Integer(bulk ? MaxRepetitions : ErrorIndex), Ber.Tlv(0x30, vbs.ToArray()));
        }

        internal static Pdu Decode(byte[] b, ref int pos)
        {
            byte tag;
            int len = Ber.Header(b, ref pos, out tag);
            int end = pos + len;
            var pdu = new Pdu((PduType)tag);
            pdu.RequestId = (int)Ber.TakeInteger(b, ref pos);
            pdu.ErrorStatus = (int)Ber.TakeInteger(b, ref pos);
            pdu.ErrorIndex = (int)Ber.TakeInteger(b, ref pos);
            int vbEnd = Ber.Open(b, ref pos, 0x30) + pos;
            while (pos < vbEnd)
            {
                Ber.Open(b, ref pos, 0x30);
                byte oidTag, valueTag;
                var oid = new Oid(Ber.Take(b, ref pos, out oidTag));
                byte[] value = Ber.Take(b, ref pos, out valueTag);
                pdu.VbList.Add(new Vb(oid, AsnType.Decode(valueTag, value)));
            }
            pos = end;
            return pdu;
        }
    }
}
