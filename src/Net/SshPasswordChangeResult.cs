namespace Rebex.Net
{
    /// <include file='SshPasswordChangeResult.xml' path='docs/member[@name="SshPasswordChangeResult"]/SshPasswordChangeResult/*' />
	public enum SshPasswordChangeResult
	{
        /// <overloads>
        /// <summary>
        /// Password has been changed successfuly.
        /// </summary>
        /// </overloads>
        /// <include file='SshPasswordChangeResult.xml' path='docs/member[@name="SshPasswordChangeResult.Success"]/*' />
        Success = 0,

        /// <include file='SshPasswordChangeResult.xml' path='docs/member[@name="SshPasswordChangeResult.ChangedButNotAuthenticated"]/*' />
        ChangedButNotAuthenticated,

        /// <include file='SshPasswordChangeResult.xml' path='docs/member[@name="SshPasswordChangeResult.Failure"]/*' />
        Failure,
    }
}
