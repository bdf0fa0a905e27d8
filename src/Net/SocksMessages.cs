/*
 * Holds constant message texts for the proxy clients: socket state errors, protocol and address
 * limits, Socks4 and Socks5 request failures, authentication, HTTP proxy errors and timeouts.
 * Every member is a const string, so code reads them through the type name and never needs an
 * instance. Two entries are composite format strings that must be filled with arguments before
 * they are shown.
 */
namespace Rebex.Net
{
	internal class SocksMessages
	{
		public const string ControlSocketNotConnected = "Control socket is not connected.";

		public const string SocketNotConnected = "Socket is not connected.";

		public const string UnsupportedProtocol = "Unsupported protocol.";

		public const string SocketAlreadyConnected = "Socket is already connected.";

		public const string InvalidState = "Operation is not allowed in the current state.";

		public const string UnableToResolveHostname = "Unable to resolve hostname.";

		public const string ControlSocketMismatch = "A socket of a same socket type and settings must be used as a control socket.";

		public const string OnlyStreamSockets = "Only stream sockets are supported.";

		public const string NonBlockingNotSupported = "Non-blocking sockets are not supported.";

		public const string OnlyTcpSockets = "Only TCP sockets are supported.";

		public const string UnsupportedAddressFamily = "Unsupported address family.";

		public const string IPv6NotSupported = "Socks4/Socks5 does not support IPv6 protocol.";

		/// <summary>
		/// Composite format string: {0} takes a single argument, so using the text unformatted
		/// would show the literal placeholder.
		/// </summary>
		public const string Socks4RequestFailed = "Socks4 request failed with code {0}.";

		public const string GeneralServerFailure = "General server failure.";

		public const string ConnectionNotAllowed = "Connection not allowed by ruleset.";

		public const string NetworkUnreachable = "Network unreachable.";

		public const string HostUnreachable = "Host unreachable.";

		public const string ConnectionRefused = "Connection refused.";

		public const string TtlExpired = "TTL expired.";

		public const string CommandNotSupported = "Command not supported.";

		public const string AddressTypeNotSupported = "Address type not supported.";

		public const string UnknownError = "Unknown error.";

		public const string DomainNameReturned = "Server returned domain name, but IPv4 address was expected.";

		public const string IPv6AddressReturned = "Server returned IPv6 address, which is not supported yet.";

		public const string UnknownAddressType = "Unknown address type.";

		public const string InvalidSocks5Response = "Invalid Socks5 response.";

		public const string AuthenticationFailed = "Authentication failed.";

		public const string NoAcceptableAuthMethod = "No acceptable authentication method found.";

		public const string Socks5NotSupported = "Socks5 not supported by the Socks server.";

		public const string NotSupportedByHttpProxy = "This method is not supported by a HTTP proxy.";

		public const string InvalidHttpResponse = "Invalid HTTP response.";

		/// <summary>
		/// The placeholders are out of order, so the second format argument is printed first; for
		/// arguments ("A", "B") the text reads "Error B returned by a HTTP proxy (A)."
		/// </summary>
		public const string HttpProxyError = "Error {1} returned by a HTTP proxy ({0}).";

		public const string IncompleteBlockSent = "An incomplete block of data was sent.";

		public const string OperationTimedOut = "An operation timed out.";

		/// <summary>
		/// An instance adds nothing, because all members are constants reached through the type.
		/// </summary>
		public SocksMessages()
		{
		}
	}
}
