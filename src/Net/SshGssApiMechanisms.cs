namespace Rebex.Net
{
    /// <include file='SshGssApiMechanisms.xml' path='docs/member[@name="SshGssApiMechanisms"]/SshGssApiMechanisms/*' />
    public enum SshGssApiMechanisms
    {
        /// <overloads>
        /// <summary>
        /// NTLM.
        /// </summary>
        /// </overloads>
        /// <include file='SshGssApiMechanisms.xml' path='docs/member[@name="SshGssApiMechanisms.Ntlm"]/*' />
        Ntlm = 1,

        /// <overloads>
        /// <summary>
        /// Kerberos V5.
        /// </summary>
        /// </overloads>
        /// <include file='SshGssApiMechanisms.xml' path='docs/member[@name="SshGssApiMechanisms.KerberosV5"]/*' />
        KerberosV5 = 2,
	}
}
