namespace Rebex.Net
{
	/// <include file='SshChannelState.xml' path='docs/member[@name="SshChannelState"]/SshChannelState/*' />
	public enum SshChannelState
	{
        /// <include file='SshChannelState.xml' path='docs/member[@name="SshChannelState.None"]/*' />
        None = 0,
        /// <include file='SshChannelState.xml' path='docs/member[@name="SshChannelState.Connected"]/*' />
        Connected = 1,
        /// <include file='SshChannelState.xml' path='docs/member[@name="SshChannelState.Closed"]/*' />
        Closed = 2,
    }
}
