// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: an octet string value.
using System.Linq;
using System.Text;

namespace SnmpSharpNet
{
    public class OctetString : AsnType
    {
        private byte[] data;

        public OctetString() : this(0x04, new byte[0])
        {
        }

        internal OctetString(byte type, byte[] data) : base(type)
        {
            this.data = data;
        }

        public int Length
        {
            get { return data.Length; }
        }

        public byte this[int index]
        {
            get { return data[index]; }
        }

        /// <summary>Sets the value to the UTF-8 bytes of the text; null or "" gives an empty string.</summary>
        public void Set(string value)
        {
            data = string.IsNullOrEmpty(value) ? new byte[0] : Encoding.UTF8.GetBytes(value);
        }

        internal byte[] ToArray()
        {
            return (byte[])data.Clone();
        }

        internal override byte[] Content()
        {
            return data;
        }

        /// <summary>The text when every byte is printable ASCII, else the bytes in hex separated by spaces.</summary>
        public override string ToString()
        {
            if (data.All(b => (b >= 0x20 && b < 0x7F) || b == '\t' || b == '\r' || b == '\n'))
                return Encoding.ASCII.GetString(data);
            return string.Join(" ", data.Select(b => b.ToString("X2")));
        }
    }
}
