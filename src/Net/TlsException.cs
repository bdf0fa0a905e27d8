namespace Rebex.Net
{
	using System;

	/// <summary>
	/// The exception thrown by the TLS classes; Description is the alert that reports the error to
	/// the peer.
	/// </summary>
	[Serializable]
	public class TlsException
		: Exception
	{
		private readonly TlsAlertDescription description;

		public TlsException(TlsAlertDescription description)
			: this(description, "TLS alert: " + description + ".", null)
		{
		}

		public TlsException(TlsAlertDescription description, string message)
			: this(description, message, null)
		{
		}

		public TlsException(TlsAlertDescription description, Exception innerException)
			: this(description, "TLS alert: " + description + ".", innerException)
		{
		}

		private TlsException(TlsAlertDescription description, string message, Exception innerException)
			: base(message, innerException)
		{
			this.description = description;
		}

		protected TlsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Gets the alert that describes this error.
		/// </summary>
		public TlsAlertDescription Description
		{
			get { return this.description; }
		}
	}
}
