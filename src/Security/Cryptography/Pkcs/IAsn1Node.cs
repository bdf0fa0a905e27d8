namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// An ASN.1 node. The reader (BerReader) calls UH when an element starts, VH for each child of a
	/// constructed element (a null result skips the child), WH with content bytes and XH at the
	/// end; the writer (DerWriter) calls YH to have the node write itself.
	/// </summary>
	internal interface IAsn1Node
	{
		void UH(Asn1Type type, bool constructed, int index);

		IAsn1Node VH(Asn1Type type, bool constructed, int index);

		void WH(byte[] data, int offset, int count);

		void XH();

		void YH(DerWriter writer);
	}
}
