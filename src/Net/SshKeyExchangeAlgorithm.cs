using System;

namespace Rebex.Net
{
	/// <include file='SshKeyExchangeAlgorithm.xml' path='docs/member[@name="SshKeyExchangeAlgorithm"]/SshKeyExchangeAlgorithm/*' />
	[Flags]
	public enum SshKeyExchangeAlgorithm
	{
		/// <overloads>
		/// <summary>
		/// Specifies key exchange algorithm cannot be determined.
		/// </summary>
		/// </overloads>
		/// <include file='SshKeyExchangeAlgorithm.xml' path='docs/member[@name="SshKeyExchangeAlgorithm.None"]/*' />
		None = 0x00,

		/// <overloads>
		/// <summary>
		/// Specifies key exchange algorithm "Diffie-Hellman Group1 SHA1" (diffie-hellman-group1-sha1).
		/// </summary>
		/// </overloads>
		/// <include file='SshKeyExchangeAlgorithm.xml' path='docs/member[@name="SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1"]/*' />
		DiffieHellmanGroup1SHA1 = 0x01,

		/// <overloads>
		/// <summary>
		/// Specifies key exchange algorithm "Diffie-Hellman Group14 SHA1" (diffie-hellman-group14-sha1).
		/// </summary>
		/// </overloads>
		/// <include file='SshKeyExchangeAlgorithm.xml' path='docs/member[@name="SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1"]/*' />
		DiffieHellmanGroup14SHA1 = 0x02,

		/// <overloads>
		/// <summary>
		/// Specifies key exchange algorithm "Diffie-Hellman Group Exchange SHA1" (diffie-hellman-group-exchange-sha1).
		/// </summary>
		/// </overloads>
		/// <include file='SshKeyExchangeAlgorithm.xml' path='docs/member[@name="SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1"]/*' />
		DiffieHellmanGroupExchangeSHA1 = 0x04,

        /// <overloads>
        /// <summary>
        /// Specifies key exchange algorithm "Diffie-Hellman Group Exchange SHA256" (diffie-hellman-group-exchange-sha256).
        /// </summary>
        /// </overloads>
        /// <include file='SshKeyExchangeAlgorithm.xml' path='docs/member[@name="SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA256"]/*' />
        DiffieHellmanGroupExchangeSHA256 = 0x08,

		/// <overloads>
		/// <summary>
		/// Specifies any key exchange algorithm can be used.
		/// </summary>
		/// </overloads>
		/// <include file='SshKeyExchangeAlgorithm.xml' path='docs/member[@name="SshKeyExchangeAlgorithm.Any"]/*' />
		Any = 0xFF,
    }
}
