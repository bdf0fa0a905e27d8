namespace Rebex.Net
{
	/// <include file='SshChannelType.xml' path='docs/member[@name="SshChannelType"]/SshChannelType/*' />
	public enum SshChannelType
	{
        /// <include file='SshChannelType.xml' path='docs/member[@name="SshChannelType.Session"]/*' />
        Session = 0,
        /// <include file='SshChannelType.xml' path='docs/member[@name="SshChannelType.DirectTcpIp"]/*' />
        DirectTcpIp = 1,
        /// <include file='SshChannelType.xml' path='docs/member[@name="SshChannelType.ForwardedTcpIp"]/*' />
        ForwardedTcpIp = 2,        
    }
}
