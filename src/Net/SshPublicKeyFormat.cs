namespace Rebex.Net
{
	/// <include file='SshPublicKeyFormat.xml' path='docs/member[@name="SshPublicKeyFormat"]/SshPublicKeyFormat/*' />
	public enum SshPublicKeyFormat
	{
		/// <include file='SshPublicKeyFormat.xml' path='docs/member[@name="SshPublicKeyFormat.Ssh2Base64"]/*' />
		Ssh2Base64 = 0,

        /// <include file='SshPublicKeyFormat.xml' path='docs/member[@name="SshPublicKeyFormat.Ssh2Raw"]/*' />
        Ssh2Raw = 1
	}
}
