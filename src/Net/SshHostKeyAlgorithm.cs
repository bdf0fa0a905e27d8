using System;

namespace Rebex.Net
{
	/// <include file='SshHostKeyAlgorithm.xml' path='docs/member[@name="SshHostKeyAlgorithm"]/SshHostKeyAlgorithm/*' />
	[Flags]
	public enum SshHostKeyAlgorithm
	{
		/// <overloads>
		/// <summary>
		/// Specifies host key algorithm cannot be determined.
		/// </summary>
		/// </overloads>
		/// <include file='SshHostKeyAlgorithm.xml' path='docs/member[@name="SshHostKeyAlgorithm.None"]/*' />
		None = 0x00,

		/// <overloads>
		/// <summary>
		/// Specifies RSA host key algorithm (ssh-rsa).
		/// </summary>
		/// </overloads>
		/// <include file='SshHostKeyAlgorithm.xml' path='docs/member[@name="SshHostKeyAlgorithm.RSA"]/*' />
		RSA = 0x01,

		/// <include file='SshHostKeyAlgorithm.xml' path='docs/member[@name="SshHostKeyAlgorithm.DSS"]/*' />
		DSS = 0x02,

		/// <include file='SshHostKeyAlgorithm.xml' path='docs/member[@name="SshHostKeyAlgorithm.Certificate"]/*' />
		Certificate = 0x04,

		/// <overloads>
		/// <summary>
		/// Specifies that any host key algorithm can be used.
		/// </summary>
		/// </overloads>
		/// <include file='SshHostKeyAlgorithm.xml' path='docs/member[@name="SshHostKeyAlgorithm.Any"]/*' />
		Any = 0xFF,
	}
}
