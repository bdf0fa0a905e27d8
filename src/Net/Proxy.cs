namespace Rebex.Net
{
	using System.Globalization;

	/// <summary>
	/// Creates the sockets a session connects through: direct TCP connections, or connections
	/// through a SOCKS4, SOCKS4a, SOCKS5 or HTTP CONNECT proxy.
	/// </summary>
	public class Proxy
		: ISocketFactory
	{
		private ProxyType proxyType;
		private string host;
		private int port;
		private string userName;
		private string password;
		private ProxyAuthentication authenticationMethod;

		/// <summary>
		/// A direct connection.
		/// </summary>
		public Proxy()
		{
		}

		public Proxy(ProxyType proxyType, string host, int port)
			: this(proxyType, host, port, null, null, ProxyAuthentication.Basic)
		{
		}

		/// <param name="userName">The SOCKS4 user id, or the user of a SOCKS5 or HTTP proxy; null for none.</param>
		/// <param name="authenticationMethod">How an HTTP proxy's 407 is answered.</param>
		public Proxy(ProxyType proxyType, string host, int port, string userName, string password, ProxyAuthentication authenticationMethod)
		{
			this.proxyType = proxyType;
			this.host = host;
			this.port = port;
			this.userName = userName;
			this.password = password;
			this.authenticationMethod = authenticationMethod;
		}

		public ProxyType ProxyType
		{
			get { return this.proxyType; }
			set { this.proxyType = value; }
		}

		public string Host
		{
			get { return this.host; }
			set { this.host = value; }
		}

		public int Port
		{
			get { return this.port; }
			set { this.port = value; }
		}

		public string UserName
		{
			get { return this.userName; }
			set { this.userName = value; }
		}

		public string Password
		{
			get { return this.password; }
			set { this.password = value; }
		}

		public ProxyAuthentication AuthenticationMethod
		{
			get { return this.authenticationMethod; }
			set { this.authenticationMethod = value; }
		}

		public ISocket CreateSocket()
		{
			switch (this.proxyType)
			{
				case ProxyType.Socks4:
				case ProxyType.Socks4a:
					return new ProxySocket(this, new SocksClientV4(this));
				case ProxyType.Socks5:
					return new ProxySocket(this, new SocksClientV5(this));
				case ProxyType.HttpConnect:
					return new ProxySocket(this, new HttpConnectClient(this));
				default:
					return new ProxySocket(this, new DirectProxySocketProvider());
			}
		}

		public override string ToString()
		{
			if (this.proxyType == ProxyType.None)
				return "direct connection";
			return string.Format(CultureInfo.InvariantCulture, "{0} proxy {1}:{2}", this.proxyType, this.host, this.port);
		}
	}
}
