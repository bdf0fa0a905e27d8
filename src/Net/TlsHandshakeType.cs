namespace Rebex.Net
{
	/// <summary>
	/// The handshake message types; values are the type byte of the handshake header (RFC 5246 7.4).
	/// </summary>
	internal enum TlsHandshakeType
	{
		HelloRequest = 0,
		ClientHello = 1,
		ServerHello = 2,
		Certificate = 11,
		ServerKeyExchange = 12,
		CertificateRequest = 13,
		ServerHelloDone = 14,
		CertificateVerify = 15,
		ClientKeyExchange = 16,
		Finished = 20
	}
}
