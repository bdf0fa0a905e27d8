using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// BER/DER reader. It walks the encoding and reports it to a node: UH when an element starts,
	/// VH for each child of a constructed element, WH with the content of a primitive one, XH at
	/// its end. A child's index is the number of untagged elements before it; a child with the
	/// context tag [n] comes as Asn1Type.Tagged with the index 0x10000 + n. A node that is a IAsn1RawNode
	/// also receives each element's identifier and length bytes.
	/// </summary>
	internal static class BerReader
	{
		private const int ContextIndex = 0x10000;

		/// <summary>
		/// Parses one element that must fill the whole array.
		/// </summary>
		public static void T(IAsn1Node node, byte[] data)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			T(node, data, 0, data.Length);
		}

		/// <summary>
		/// Parses one element that must fill the range exactly.
		/// </summary>
		/// <exception cref="CryptographicException">The data is not a valid encoding, or there is
		/// extra data after it.</exception>
		public static void T(IAsn1Node node, byte[] data, int offset, int count)
		{
			if (node == null)
				throw new ArgumentNullException("node");
			if (data == null)
				throw new ArgumentNullException("data");
			if (offset < 0 || count < 0 || offset > data.Length - count)
				throw new ArgumentOutOfRangeException("count");

			if (Read(node, data, offset, offset + count, 0) != offset + count)
				throw new CryptographicException("Extra data found after the ASN.1 value.");
		}

		/// <summary>
		/// Checks the type and form of an element. Tagged, AnyTime and AnyString stand for any
		/// context tag, time or character string.
		/// </summary>
		/// <exception cref="CryptographicException">The element does not match.</exception>
		public static void V(Asn1Type expected, Asn1Type actual, bool constructed)
		{
			bool matches;
			switch (expected)
			{
				case Asn1Type.AnyTime:
					matches = actual == Asn1Type.UtcTime || actual == Asn1Type.GeneralizedTime;
					break;
				case Asn1Type.AnyString:
					matches = IsString(actual);
					break;
				default:
					matches = actual == expected;
					break;
			}
			if (!matches)
				throw new CryptographicException(string.Format("Expected ASN.1 {0}, found {1}.", expected, actual));

			// Strings may arrive in segments (constructed BER); these types never do.
			switch (expected)
			{
				case Asn1Type.Sequence:
				case Asn1Type.Set:
					if (!constructed)
						throw new CryptographicException(string.Format("ASN.1 {0} must be constructed.", expected));
					break;
				case Asn1Type.Boolean:
				case Asn1Type.Integer:
				case Asn1Type.Null:
				case Asn1Type.Oid:
				case Asn1Type.Enumerated:
					if (constructed)
						throw new CryptographicException(string.Format("ASN.1 {0} must be primitive.", expected));
					break;
			}
		}

		private static bool IsString(Asn1Type type)
		{
			switch ((int)type)
			{
				case 12: case 18: case 19: case 20: case 21: case 22:
				case 25: case 26: case 27: case 28: case 30:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Reports the element at position, which must end by end, to the node; returns the
		/// position after it.
		/// </summary>
		private static int Read(IAsn1Node node, byte[] data, int position, int end, int index)
		{
			int start = position;
			Asn1Type type;
			bool constructed;
			int tag;
			int length = Header(data, ref position, end, out type, out constructed, out tag);

			node.UH(type, constructed, index);
			if (node is IAsn1RawNode)
				node.WH(data, start, position - start);

			if (!constructed)
			{
				node.WH(data, position, length);
				position += length;
			}
			else
			{
				int limit = length < 0 ? end : position + length;
				int untagged = 0;
				while (length < 0 ? !EndOfContents(data, position, end) : position < limit)
				{
					int childStart = position;
					Asn1Type childType;
					bool childConstructed;
					int childTag;
					Header(data, ref position, limit, out childType, out childConstructed, out childTag);

					int childIndex = childType == Asn1Type.Tagged ? ContextIndex + childTag : untagged++;
					IAsn1Node child = node.VH(childType, childConstructed, childIndex);
					position = child != null
						? Read(child, data, childStart, limit, childIndex)
						: Skip(data, childStart, limit);
				}

				if (length < 0)
				{
					if (node is IAsn1RawNode)
						node.WH(data, position, 2);
					position += 2;
				}
			}

			node.XH();
			return position;
		}

		/// <summary>
		/// Returns the position after the element at position.
		/// </summary>
		private static int Skip(byte[] data, int position, int end)
		{
			Asn1Type type;
			bool constructed;
			int tag;
			int length = Header(data, ref position, end, out type, out constructed, out tag);
			if (length >= 0)
				return position + length;

			while (!EndOfContents(data, position, end))
				position = Skip(data, position, end);
			return position + 2;
		}

		private static bool EndOfContents(byte[] data, int position, int end)
		{
			if (position > end - 2)
				throw Truncated();

			return data[position] == 0 && data[position + 1] == 0;
		}

		/// <summary>
		/// Reads an identifier and a length and moves position to the content. Returns the content
		/// length, or -1 for the indefinite form.
		/// </summary>
		private static int Header(byte[] data, ref int position, int end, out Asn1Type type, out bool constructed, out int tag)
		{
			if (position >= end)
				throw Truncated();

			int first = data[position++];
			constructed = (first & 0x20) != 0;
			tag = first & 0x1F;
			if (tag == 0x1F)
			{
				// High tag numbers follow in base-128 groups.
				tag = 0;
				int next;
				do
				{
					if (position >= end)
						throw Truncated();
					if (tag > 0xFFFFFF)
						throw new CryptographicException("ASN.1 tag number is too large.");
					next = data[position++];
					tag = (tag << 7) | (next & 0x7F);
				} while ((next & 0x80) != 0);
			}

			switch (first & 0xC0)
			{
				case 0x00: type = (Asn1Type)tag; break;
				case 0x80: type = Asn1Type.Tagged; break;
				default: type = Asn1Type.Unknown; break;
			}

			if (position >= end)
				throw Truncated();

			int length = data[position++];
			if (length == 0x80)
			{
				if (!constructed)
					throw new CryptographicException("Primitive ASN.1 value with indefinite length.");
				return -1;
			}
			if (length > 0x80)
			{
				int count = length & 0x7F;
				if (count > 4)
					throw new CryptographicException("ASN.1 length is too large.");
				length = 0;
				for (int i = 0; i < count; i++)
				{
					if (position >= end)
						throw Truncated();
					length = (length << 8) | data[position++];
				}
				if (length < 0)
					throw new CryptographicException("ASN.1 length is too large.");
			}

			if (length > end - position)
				throw Truncated();
			return length;
		}

		private static CryptographicException Truncated()
		{
			return new CryptographicException("ASN.1 data is truncated.");
		}
	}
}
