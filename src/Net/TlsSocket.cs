namespace Rebex.Net
{
	/// <summary>
	/// A TLS connection's settings and log, as the certificate verifiers read them.
	/// </summary>
	public class TlsSocket
	{
		private readonly TlsParameters parameters = new TlsParameters();
		private ILogWriter logWriter;

		/// <summary>
		/// Gets the parameters of this connection.
		/// </summary>
		public TlsParameters Parameters
		{
			get { return this.parameters; }
		}

		/// <summary>
		/// Gets or sets the log writer, or null for no log.
		/// </summary>
		public ILogWriter LogWriter
		{
			get { return this.logWriter; }
			set { this.logWriter = value; }
		}
	}
}
