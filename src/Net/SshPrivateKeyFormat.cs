namespace Rebex.Net
{
	/// <include file='SshPrivateKeyFormat.xml' path='docs/member[@name="SshPrivateKeyFormat"]/SshPrivateKeyFormat/*' />
	public enum SshPrivateKeyFormat
	{
		/// <include file='SshPrivateKeyFormat.xml' path='docs/member[@name="SshPrivateKeyFormat.Pkcs8"]/*' />
		Pkcs8 = 0,

		/// <include file='SshPrivateKeyFormat.xml' path='docs/member[@name="SshPrivateKeyFormat.Putty"]/*' />
		Putty = 1,

        /// <include file='SshPrivateKeyFormat.xml' path='docs/member[@name="SshPrivateKeyFormat.OpenSsh"]/*' />
        OpenSsh = 2,
    }
}
