// A small stand-in for the outside SnmpSharpNet library, doing real SNMP: BER encoding and decoding.
using System;
using System.Collections.Generic;
using System.IO;

namespace SnmpSharpNet
{
    internal static class Ber
    {
        /// <summary>Encodes one tag-length-value from the concatenated parts.</summary>
        public static byte[] Tlv(byte tag, params byte[][] parts)
        {
            var content = new MemoryStream();
            foreach (byte[] part in parts)
                content.Write(part, 0, part.Length);
            var s = new MemoryStream();
            s.WriteByte(tag);
            long n = content.Length;
            if (n < 0x80)
            {
                s.WriteByte((byte)n);
            }
            else
            {
                var len = new List<byte>();
                for (; n > 0; n >>= 8)
                    len.Insert(0, (byte)n);
                s.WriteByte((byte)(0x80 | len.Count));
                s.Write(len.ToArray(), 0, len.Count);
            }
            content.WriteTo(s);
            return s.ToArray();
        }

        public static byte[] Int(long v)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)v);
                v >>= 8;
            } while (!((v == 0 && (bytes[0] & 0x80) == 0) || (v == -1 && (bytes[0] & 0x80) != 0)));
            return bytes.ToArray();
        }

        public static byte[] Integer(long v)
        {
            return Tlv(0x02, Int(v));
        }

        public static byte[] Octets(byte[] v)
        {
            return Tlv(0x04, v);
        }

        /// <summary>Reads a tag and length at pos, leaves pos at the content and returns its length.</summary>
        public static int Header(byte[] b, ref int pos, out byte tag)
        {
            tag = b[pos++];
            int len = b[pos++];
            if ((len & 0x80) != 0)
            {
                int n = len & 0x7F;
                if (n > 3)
                    throw new InvalidDataException("BER length too long");
                for (len = 0; n > 0; n--)
                    len = (len << 8) | b[pos++];
            }
            if (pos + len > b.Length)
                throw new InvalidDataException("BER length past the end of the data");
            return len;
        }

        /// <summary>Reads a TLV whose tag must be the expected one; leaves pos at its content.</summary>
        public static int Open(byte[] b, ref int pos, byte expected)
        {
            byte tag;
            int len = Header(b, ref pos, out tag);
            if (tag != expected)
                throw new InvalidDataException("BER tag " + tag.ToString("X2") + " where " + expected.ToString("X2") + " was expected");
            return len;
        }

        /// <summary>Reads a whole TLV and returns a copy of its content.</summary>
        public static byte[] Take(byte[] b, ref int pos, out byte tag)
        {
            int len = Header(b, ref pos, out tag);
            var content = new byte[len];
            Array.Copy(b, pos, content, 0, len);
            pos += len;
            return content;
        }

        public static byte[] TakeOctets(byte[] b, ref int pos)
        {
            int len = Open(b, ref pos, 0x04);
            var content = new byte[len];
            Array.Copy(b, pos, content, 0, len);
            pos += len;
            return content;
        }

        public static long TakeInteger(byte[] b, ref int pos)
        {
            int len = Open(b, ref pos, 0x02);
            var content = new byte[len];
            Array.Copy(b, pos, content, 0, len);
            pos += len;
            return ToLong(content);
        }

        public static long ToLong(byte[] c)
        {
            long v = c.Length > 0 && (c[0] & 0x80) != 0 ? -1 : 0;
            foreach (byte x in c)
                v = (v << 8) | x;
            return v;
        }

        public static ulong ToULong(byte[] c)
        {
            ulong v = 0;
            foreach (byte x in c)
                v = (v << 8) | x;
            return v;
        }
    }
}
