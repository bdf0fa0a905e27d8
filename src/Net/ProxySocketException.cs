/*
 * Carries the status of a proxy failure. When built from a SocketException, it also takes that
 * exception's message and error code and keeps the original as the inner exception; the other
 * constructors leave ErrorCode at 0.
 */
namespace Rebex.Net
{
	using System;
	using System.Net.Sockets;

	/// <summary>
	/// The exception thrown by the proxy sockets; ErrorCode is the socket error code, if any.
	/// </summary>
	[Serializable]
	public class ProxySocketException
		: Exception
	{
		private readonly ProxySocketExceptionStatus status;
		private readonly int errorCode;

		public ProxySocketException(string message, ProxySocketExceptionStatus status)
			: this(message, status, 0, null)
		{
		}

		public ProxySocketException(string message, ProxySocketExceptionStatus status, Exception innerException)
			: this(message, status, 0, innerException)
		{
		}

		public ProxySocketException(string message, ProxySocketExceptionStatus status, int errorCode, Exception innerException)
			: base(message, innerException)
		{
			this.status = status;
			this.errorCode = errorCode;
		}

		/// <summary>
		/// Without an explicit status, a socket error is classed as SocketError.
		/// </summary>
		public ProxySocketException(SocketException error)
			: this(error, ProxySocketExceptionStatus.SocketError)
		{
		}

		public ProxySocketException(SocketException error, ProxySocketExceptionStatus status)
			: this(error.Message, status, error.ErrorCode, error)
		{
		}

		protected ProxySocketException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		public ProxySocketExceptionStatus Status
		{
			get { return this.status; }
		}

		public int ErrorCode
		{
			get { return this.errorCode; }
		}
	}
}
