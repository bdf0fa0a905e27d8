using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// DER writer. Nodes write themselves through YH. The content of each constructed value is
	/// gathered in a buffer of its own, so its length is known before its header is written.
	/// </summary>
	internal class DerWriter
	{
		private readonly Stream _output;
		private readonly Stack<Frame> _frames = new Stack<Frame>();

		/// <summary>
		/// The context tag number set by R for the next header written, or -1.
		/// </summary>
		private int _implicitTag = -1;

		public DerWriter(Stream output)
		{
			if (output == null)
				throw new ArgumentNullException("output");

			_output = output;
			_frames.Push(new Frame(false));
		}

		/// <summary>
		/// Encodes one node.
		/// </summary>
		public static byte[] W(IAsn1Node node)
		{
			MemoryStream stream = new MemoryStream();
			DerWriter writer = new DerWriter(stream);
			writer.Q(node);
			writer.D();
			return stream.ToArray();
		}

		/// <summary>
		/// Writes what has been encoded so far to the stream.
		/// </summary>
		public void D()
		{
			Frame root = _frames.Peek();
			root.Data.WriteTo(_output);
			root.Data.SetLength(0);
			_output.Flush();
		}

		/// <summary>
		/// Writes one node.
		/// </summary>
		public void Q(IAsn1Node node)
		{
			node.YH(this);
		}

		/// <summary>
		/// Writes a SEQUENCE of the nodes.
		/// </summary>
		public void N(params IAsn1Node[] items)
		{
			O(Asn1Type.Sequence, items);
		}

		/// <summary>
		/// Writes a constructed value of the given type holding the nodes in list order.
		/// </summary>
		public void O(Asn1Type type, params IAsn1Node[] items)
		{
			O(type, (IList)items);
		}

		public void O(Asn1Type type, IList items)
		{
			byte[] header = Identifier(type, true);
			_frames.Push(new Frame(false));
			foreach (IAsn1Node item in items)
				Q(item);
			Put(header, _frames.Pop().Data.ToArray());
		}

		/// <summary>
		/// Writes the node with its outermost tag replaced by the context tag [tagNumber] (IMPLICIT
		/// tagging). An outer R wins over one the node itself asks for.
		/// </summary>
		public void R(int tagNumber, IAsn1Node node)
		{
			bool outer = _implicitTag < 0;
			if (outer)
				_implicitTag = tagNumber;
			Q(node);
			if (outer)
				_implicitTag = -1;
		}

		/// <summary>
		/// Writes a primitive value.
		/// </summary>
		public void V(Asn1Type type, byte[] contents)
		{
			Put(Identifier(type, false), contents);
		}

		/// <summary>
		/// Writes the node inside a constructed context tag [tagNumber] (EXPLICIT tagging).
		/// </summary>
		public void Expain(int tagNumber, IAsn1Node node)
		{
			byte[] header = Identifier(0x80, tagNumber, true);
			_frames.Push(new Frame(false));
			Q(node);
			Put(header, _frames.Pop().Data.ToArray());
		}

		/// <summary>
		/// Writes an element that is already encoded.
		/// </summary>
		public void Expain(byte[] encoded)
		{
			if (_implicitTag < 0)
			{
				Emit(encoded);
				return;
			}

			// The element's own identifier gives way to the implicit tag.
			int start = 1;
			if ((encoded[0] & 0x1F) == 0x1F)
			{
				while ((encoded[start] & 0x80) != 0)
					start++;
				start++;
			}
			byte[] header = Identifier(0x80, 0, (encoded[0] & 0x20) != 0);
			byte[] result = new byte[header.Length + encoded.Length - start];
			header.CopyTo(result, 0);
			Array.Copy(encoded, start, result, header.Length, encoded.Length - start);
			Emit(result);
		}

		/// <summary>
		/// Starts a set: the elements written until L are put in DER order, by their encodings.
		/// </summary>
		public void J()
		{
			_frames.Push(new Frame(true));
		}

		/// <summary>
		/// Ends the set started by J.
		/// </summary>
		public void L()
		{
			Frame set = _frames.Pop();
			set.Elements.Sort();
			foreach (Asn1RawNode element in set.Elements)
				Emit(element.Value);
		}

		private byte[] Identifier(Asn1Type type, bool constructed)
		{
			if (type < 0)
				throw new CryptographicException(string.Format("ASN.1 type {0} cannot be written.", type));

			return Identifier(0, (int)type, constructed);
		}

		/// <summary>
		/// Gives the identifier bytes for a tag of the class (0 universal, 0x80 context). A tag set
		/// by R takes the place of this one.
		/// </summary>
		private byte[] Identifier(int tagClass, int tagNumber, bool constructed)
		{
			if (_implicitTag >= 0)
			{
				tagClass = 0x80;
				tagNumber = _implicitTag;
				_implicitTag = -1;
			}

			int first = tagClass | (constructed ? 0x20 : 0);
			if (tagNumber < 31)
				return new byte[] { (byte)(first | tagNumber) };

			// High tag numbers follow in base-128 groups, most significant first.
			List<byte> result = new List<byte>();
			result.Add((byte)(tagNumber & 0x7F));
			for (tagNumber >>= 7; tagNumber > 0; tagNumber >>= 7)
				result.Insert(0, (byte)(0x80 | (tagNumber & 0x7F)));
			result.Insert(0, (byte)(first | 0x1F));
			return result.ToArray();
		}

		private void Put(byte[] header, byte[] contents)
		{
			MemoryStream element = new MemoryStream();
			element.Write(header, 0, header.Length);

			int length = contents.Length;
			if (length < 128)
			{
				element.WriteByte((byte)length);
			}
			else
			{
				int count = length < 0x100 ? 1 : length < 0x10000 ? 2 : length < 0x1000000 ? 3 : 4;
				element.WriteByte((byte)(0x80 | count));
				for (int shift = (count - 1) * 8; shift >= 0; shift -= 8)
					element.WriteByte((byte)(length >> shift));
			}

			element.Write(contents, 0, contents.Length);
			Emit(element.ToArray());
		}

		private void Emit(byte[] element)
		{
			Frame frame = _frames.Peek();
			if (frame.Elements != null)
				frame.Elements.Add(new Asn1RawNode(element));
			else
				frame.Data.Write(element, 0, element.Length);
		}

		/// <summary>
		/// The content of a value being written, or the elements of a set started by J.
		/// </summary>
		private class Frame
		{
			public readonly MemoryStream Data = new MemoryStream();
			public readonly List<Asn1RawNode> Elements;

			public Frame(bool set)
			{
				if (set)
					Elements = new List<Asn1RawNode>();
			}
		}
	}
}
