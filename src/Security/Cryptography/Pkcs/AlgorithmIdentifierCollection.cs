/*
 * Collects AlgorithmIdentifier items in a collection built with Asn1Type.Set; when VH is asked for
 * a child node, it creates an empty AlgorithmIdentifier, passes it to base.MK and returns it.
 */
using System.Runtime.CompilerServices;

namespace Rebex.Security.Cryptography.Pkcs
{
	internal class AlgorithmIdentifierCollection : CryptographicCollection, IAsn1Node
	{
		public AlgorithmIdentifierCollection() : base(Asn1Type.Set) { }

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool isImplicit, int structureTag)
		{
			IAsn1Node value = new AlgorithmIdentifier();
			base.MK(value);
			return value;
		}

		[IndexerName("JK")]
		public AlgorithmIdentifier this[int index] { get { return (AlgorithmIdentifier)base[index]; } }

		public void MK(AlgorithmIdentifier data) { base.MK(data); }
		public void KL(int index) { PK(index); }
	}
}
