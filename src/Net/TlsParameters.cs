namespace Rebex.Net
{
	/// <summary>
	/// Parameter object for TLS connections.
	/// </summary>
	public class TlsParameters
	{
		private TlsConnectionEnd entity = TlsConnectionEnd.Client;

		/// <summary>
		/// Gets or sets which end of the connection this side is.
		/// </summary>
		public TlsConnectionEnd Entity
		{
			get { return this.entity; }
			set { this.entity = value; }
		}
	}
}
