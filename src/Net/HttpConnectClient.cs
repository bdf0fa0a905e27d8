using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Rebex.Security.Authentication;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// Reaches the server through the CONNECT tunnel of an HTTP proxy, answering the proxy's 407
	/// with Basic, Digest (RFC 7616, MD5) or NTLM (through the SSPI binding) authentication. An HTTP
	/// proxy can't listen for a peer.
	/// </summary>
	internal class HttpConnectClient : ProxyClient
	{
		private static readonly Regex DigestParameter = new Regex("(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^\\s,]*))");

		// the NTLM credentials and context while its legs go over one connection
		private CredHandle ntlmCredential;
		private CtxtHandle ntlmContext;

		public HttpConnectClient(Proxy proxy)
			: base(proxy)
		{
		}

		/// <summary>
		/// Asks for the tunnel; a 407 is answered once with the credentials on a new connection
		/// (NTLM: its NEGOTIATE, then its AUTHENTICATE on the connection that brought the proxy's
		/// CHALLENGE), any other answer but 2xx raises the proxy's status line.
		/// </summary>
		internal override void Connect(string serverName, IPAddress serverAddress, int serverPort)
		{
			string host = serverName != null ? HostNameHelper.Normalize(serverName) : serverAddress.ToString();
			if (host.IndexOf(':') >= 0)
				host = "[" + host + "]";
			string target = host + ":" + serverPort.ToString(CultureInfo.InvariantCulture);
			string authorization = "";
			bool keep = false;
			try
			{
				while (true)
				{
					if (!keep)
						OpenProxy();
					Send(Encoding.ASCII.GetBytes("CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n" + authorization + "\r\n"));

					string statusLine = ReadLine();
					string[] parts = statusLine.Split(' ');
					int code, length = 0;
					if (!statusLine.StartsWith("HTTP/", StringComparison.Ordinal) || parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out code))
						throw new ProxySocketException(SocksMessages.InvalidHttpResponse, ProxySocketExceptionStatus.ServerProtocolViolation);
					List<string> challenges = new List<string>();
					for (string line = ReadLine(); line.Length > 0; line = ReadLine())
					{
						if (line.StartsWith("Proxy-Authenticate:", StringComparison.OrdinalIgnoreCase))
							challenges.Add(line.Substring(19).Trim());
						else if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
							int.TryParse(line.Substring(15).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length);
					}

					if (code >= 200 && code < 300)
						return;
					if (code != 407 || (authorization.Length > 0 && (this.ntlmContext == null || keep)) || Proxy.UserName == null)
						throw new ProxySocketException(string.Format(CultureInfo.InvariantCulture, SocksMessages.HttpProxyError, statusLine, code), ProxySocketExceptionStatus.ProtocolError);
					// the 407 that answers an NTLM NEGOTIATE keeps its connection: its body is skipped
					keep = this.ntlmContext != null;
					if (keep)
						Read(length);
					authorization = "Proxy-Authorization: " + Authorize(challenges, target) + "\r\n";
				}
			}
			finally
			{
				if (this.ntlmContext != null)
					this.ntlmContext.Dispose();
				if (this.ntlmCredential != null)
					this.ntlmCredential.Dispose();
			}
		}

		private string Authorize(List<string> challenges, string target)
		{
			switch (Proxy.AuthenticationMethod)
			{
				case ProxyAuthentication.Basic:
					return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Proxy.UserName + ":" + Proxy.Password));
				case ProxyAuthentication.Digest:
					return Digest(challenges, target);
				default:
					return Ntlm(challenges);
			}
		}

		/// <summary>
		/// The NTLM message of the next leg, made by the SSPI binding: the NEGOTIATE first, then the
		/// AUTHENTICATE that answers the proxy's CHALLENGE.
		/// </summary>
		private string Ntlm(List<string> challenges)
		{
			string challenge = challenges.Find(c => c.StartsWith("NTLM", StringComparison.OrdinalIgnoreCase));
			if (challenge == null)
				throw new ProxySocketException(SocksMessages.NoAcceptableAuthMethod, ProxySocketExceptionStatus.ProtocolError);
			try
			{
				byte[] input = null;
				if (this.ntlmContext == null)
				{
					this.ntlmCredential = SspiAuthentication.AcquireCredentials("NTLM", CredentialUse.Outbound, new AuthIdentity(Proxy.UserName, Proxy.Password, null));
					this.ntlmContext = new CtxtHandle();
				}
				else
				{
					input = Convert.FromBase64String(challenge.Substring(4).Trim());
				}
				byte[] output;
				SspiRequirements granted;
				SspiAuthentication.InitializeContext(this.ntlmCredential, this.ntlmContext, "NTLM", "HTTP/" + Proxy.Host, SspiRequirements.Connection, input, out output, out granted);
				return "NTLM " + Convert.ToBase64String(output);
			}
			catch (SspiException error)
			{
				throw new ProxySocketException(error.Message, ProxySocketExceptionStatus.UnclassifiableError, error);
			}
		}

		/// <summary>
		/// The answer to the first MD5 Digest challenge (RFC 7616; without qop, RFC 2069's form).
		/// </summary>
		private string Digest(List<string> challenges, string target)
		{
			foreach (string challenge in challenges)
			{
				if (!challenge.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
					continue;
				Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (Match match in DigestParameter.Matches(challenge.Substring(7)))
					parameters[match.Groups[1].Value] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
				string algorithm, realm, nonce, qop, opaque;
				if (parameters.TryGetValue("algorithm", out algorithm) && !algorithm.Equals("MD5", StringComparison.OrdinalIgnoreCase))
					continue;
				parameters.TryGetValue("realm", out realm);
				parameters.TryGetValue("nonce", out nonce);

				byte[] random = new byte[16];
				CryptoHelper.GetRandomBytes(random, 0, random.Length);
				string cnonce = Hex(random);
				string ha1 = Md5Hex(Proxy.UserName + ":" + realm + ":" + Proxy.Password);
				string ha2 = Md5Hex("CONNECT:" + target);
				bool auth = parameters.TryGetValue("qop", out qop) && Array.IndexOf(qop.Replace(" ", "").Split(','), "auth") >= 0;
				string response = Md5Hex(ha1 + ":" + nonce + ":" + (auth ? "00000001:" + cnonce + ":auth:" : "") + ha2);

				StringBuilder answer = new StringBuilder();
				answer.AppendFormat("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", algorithm=MD5, response=\"{4}\"", Proxy.UserName, realm, nonce, target, response);
				if (auth)
					answer.AppendFormat(", qop=auth, nc=00000001, cnonce=\"{0}\"", cnonce);
				if (parameters.TryGetValue("opaque", out opaque))
					answer.AppendFormat(", opaque=\"{0}\"", opaque);
				return answer.ToString();
			}
			throw new ProxySocketException(SocksMessages.NoAcceptableAuthMethod, ProxySocketExceptionStatus.ProtocolError);
		}

		private static string Md5Hex(string text)
		{
			return Hex(HashingAlgorithm.ComputeHash(HashingAlgorithmId.MD5, Encoding.UTF8.GetBytes(text)));
		}

		private static string Hex(byte[] data)
		{
			return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>
		/// One header line without its CR LF, read a byte at a time so that none of the tunnel's
		/// data is taken.
		/// </summary>
		private string ReadLine()
		{
			StringBuilder line = new StringBuilder();
			for (byte b = Read(1)[0]; b != '\n'; b = Read(1)[0])
			{
				if (b != '\r')
					line.Append((char)b);
			}
			return line.ToString();
		}

		private static ProxySocketException NotSupported()
		{
			return new ProxySocketException(SocksMessages.NotSupportedByHttpProxy, ProxySocketExceptionStatus.UnclassifiableError);
		}

		public override IAsyncResult BeginListen(ProxySocketProvider controlSocket, AsyncCallback callback, object state)
		{
			throw NotSupported();
		}

		public override IPEndPoint EndListen(IAsyncResult asyncResult)
		{
			throw NotSupported();
		}

		public override IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			throw NotSupported();
		}

		public override void EndAccept(IAsyncResult asyncResult)
		{
			throw NotSupported();
		}

		public override void CloseListener()
		{
		}
	}
}
