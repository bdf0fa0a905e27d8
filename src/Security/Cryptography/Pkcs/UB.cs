namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// An ASN.1 node. The reader (EC) calls UH when an element starts, VH for each child of a
	/// constructed element (a null result skips the child), WH with content bytes and XH at the
	/// end; the writer (FC) calls YH to have the node write itself.
	/// </summary>
	internal interface UB
	{
		void UH(Asn1Type type, bool constructed, int index);

		UB VH(Asn1Type type, bool constructed, int index);

		void WH(byte[] data, int offset, int count);

		void XH();

		void YH(FC writer);
	}
}
