namespace Rebex.Net
{
	using System;

	/// <summary>
	/// Who logs in with GSSAPI, with which mechanisms, and the server's name for the ticket.
	/// </summary>
	[Serializable]
	public class SshGssApiCredentials
		: ICloneable
	{
		private string userName;
		private string targetName;
		private SshGssApiMechanisms mechanisms = SshGssApiMechanisms.KerberosV5 | SshGssApiMechanisms.Ntlm;

		public SshGssApiCredentials()
		{
		}

		public SshGssApiCredentials(string userName)
		{
			this.userName = userName;
		}

		public string UserName
		{
			get { return this.userName; }
			set { this.userName = value; }
		}

		/// <summary>
		/// The server's name as the security service knows it; null for the host connected to.
		/// </summary>
		public string TargetName
		{
			get { return this.targetName; }
			set { this.targetName = value; }
		}

		public SshGssApiMechanisms Mechanisms
		{
			get { return this.mechanisms; }
			set { this.mechanisms = value; }
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
