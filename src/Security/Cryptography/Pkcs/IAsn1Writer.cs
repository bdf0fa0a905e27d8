/*
 * Internal ASN.1 writer contract. It covers headers, raw bytes and nodes, child writers returned
 * by BeginNested, and Close.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
	internal interface IAsn1Writer
	{
		void WriteHeader(Asn1Type type, bool constructed, int length);

		IAsn1Writer BeginNested(Asn1Type type, bool constructed, int length);

		void Write(byte[] buffer, int offset, int count);

		void Close();

		void Write(IAsn1Node value);
	}
}
