// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: the variable bindings of a PDU.
using System.Collections;
using System.Collections.Generic;

namespace SnmpSharpNet
{
    public class VbCollection : IEnumerable<Vb>
    {
        private readonly List<Vb> list = new List<Vb>();

        public int Count
        {
            get { return list.Count; }
        }

        public void Add(Vb vb)
        {
            list.Add(vb);
        }

        public void Add(Oid oid)
        {
            list.Add(new Vb(oid));
        }

        public void Add(string oid)
        {
            Add(new Oid(oid));
        }

        public void Clear()
        {
            list.Clear();
        }

        public IEnumerator<Vb> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
