using System.Collections;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// CryptographicCollection of OIDs with values represented in IA5String (ASCII).
	/// Used in the S/MIME standard.
	/// </summary>
	internal class IA5StringCollection : CryptographicCollection, IAsn1Node
	{

		internal IA5StringCollection()
			: base(Asn1Type.Sequence)
		{
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
		{
			// Context-specific tags arrive offset by 0x10000, so 0x10002 - 0x10000 stores context
			// tag 2. Only 1, 2 and 6 are accepted; any other tag returns null.
			switch (tag)
			{
				case 0x10001:
				case 0x10002:
				case 0x10006:
					IAsn1Node item = new ImplicitTaggedNode(new Asn1CharacterString(), (tag - 0x10000), Asn1Type.IA5String);
					MK(item);
					return item;
			}

			// invalid tag
			return null;
		}

		public void Add(string value, GeneralNameType kind)
		{
			// add to the collection
			MK(new ImplicitTaggedNode(new Asn1CharacterString(Asn1Type.IA5String, EncodingTools.ASCII.GetBytes(value)), (int)kind, Asn1Type.IA5String));
		}

		public string[] GetValues(GeneralNameType kind)
		{
			// The GeneralNameType value is the context tag number itself, the same number Add stores.
			int tag = (int)kind;
			ArrayList found = new ArrayList();

			// iterate the collection and store matching values into list
			foreach (ImplicitTaggedNode i in this)
			{
				// match context tag; the text comes from the contents, since a value built by Add
				// has no decoded Value
				if (i.TagNumber == tag)
					found.Add(EncodingTools.ASCII.GetString(((Asn1CharacterString)i.Inner).Contents));
			}

			// return the results
			return (string[])found.ToArray(typeof(string));
		}

	}
}
