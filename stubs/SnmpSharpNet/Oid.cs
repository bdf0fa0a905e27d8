// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: an object identifier, compared by value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnmpSharpNet
{
    public class Oid : AsnType
    {
        private readonly uint[] arcs;

        public Oid(string dotted) : this(dotted.Trim().TrimStart('.').Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray())
        {
        }

        public Oid(uint[] arcs) : base(0x06)
        {
            this.arcs = (uint[])arcs.Clone();
        }

        internal Oid(byte[] content) : base(0x06)
        {
            var list = new List<uint>();
            ulong v = 0;
            foreach (byte b in content)
            {
                v = (v << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) != 0)
                    continue;
                if (list.Count == 0)
                {
                    uint first = v < 40 ? 0u : v < 80 ? 1u : 2u;
                    list.Add(first);
                    list.Add((uint)(v - 40 * first));
                }
                else
                {
                    list.Add((uint)v);
                }
                v = 0;
            }
            arcs = list.ToArray();
        }

        public object Clone()
        {
            return new Oid(arcs);
        }

        /// <summary>True when the other OID lies strictly below this one.</summary>
        public bool IsRootOf(Oid other)
        {
            if ((object)other == null || other.arcs.Length <= arcs.Length)
                return false;
            for (int i = 0; i < arcs.Length; i++)
                if (arcs[i] != other.arcs[i])
                    return false;
            return true;
        }

        public uint[] ToArray()
        {
            return (uint[])arcs.Clone();
        }

        internal override byte[] Content()
        {
            var s = new MemoryStream();
            var subIds = new List<ulong>();
            if (arcs.Length > 0)
                subIds.Add(40UL * arcs[0] + (arcs.Length > 1 ? arcs[1] : 0));
            subIds.AddRange(arcs.Skip(2).Select(a => (ulong)a));
            foreach (ulong id in subIds)
            {
                var groups = new List<byte>();
                ulong v = id;
                do
                {
                    groups.Insert(0, (byte)((v & 0x7F) | (groups.Count > 0 ? 0x80u : 0u)));
                    v >>= 7;
                } while (v > 0);
                s.Write(groups.ToArray(), 0, groups.Count);
            }
            return s.ToArray();
        }

        public override string ToString()
        {
            return string.Join(".", arcs);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Oid;
            return (object)other != null && arcs.SequenceEqual(other.arcs);
        }

        public override int GetHashCode()
        {
            int h = 17;
            foreach (uint a in arcs)
                h = h * 31 + (int)a;
            return h;
        }

        public static bool operator ==(Oid a, Oid b)
        {
            return (object)a == null ? (object)b == null : a.Equals(b);
        }

        public static bool operator !=(Oid a, Oid b)
        {
            return !(a == b);
        }
    }
}
