namespace Rebex.Net
{
	/// <summary>
	/// Why an SSH connection failed: the disconnect reason codes of RFC 4253 section 11.1.
	/// </summary>
	internal enum SshDisconnectReason
	{
		Unspecified = 0,
		HostNotAllowedToConnect = 1,
		ProtocolError = 2,
		KeyExchangeFailed = 3,
		Reserved = 4,
		MacError = 5,
		CompressionError = 6,
		ServiceNotAvailable = 7,
		ProtocolVersionNotSupported = 8,
		HostKeyNotVerifiable = 9,
		ConnectionLost = 10,
		ByApplication = 11,
		TooManyConnections = 12,
		AuthCancelledByUser = 13,
		NoMoreAuthMethodsAvailable = 14,
		IllegalUserName = 15,

		/// <summary>Unknown reason.</summary>
		A = Unspecified,
		/// <summary>Unexpected packet.</summary>
		B = ProtocolError,
		/// <summary>Malformed or oversized packet.</summary>
		D = ProtocolError,
		/// <summary>Host key or its signature does not fit.</summary>
		I = KeyExchangeFailed,
		/// <summary>Decryption or MAC failure.</summary>
		L = MacError,
		/// <summary>Decompression failure.</summary>
		M = CompressionError,
	}
}
