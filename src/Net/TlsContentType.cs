namespace Rebex.Net
{
	/// <summary>
	/// The record types; values are the content type byte of the record header (RFC 5246 6.2.1).
	/// </summary>
	internal enum TlsContentType
	{
		ChangeCipherSpec = 20,
		Alert = 21,
		Handshake = 22
	}
}
