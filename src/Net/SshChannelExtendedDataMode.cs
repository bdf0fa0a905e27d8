namespace Rebex.Net
{
	/// <include file='SshChannelExtendedDataMode.xml' path='docs/member[@name="SshChannelExtendedDataMode"]/SshChannelExtendedDataMode/*' />
	public enum SshChannelExtendedDataMode
	{
        /// <include file='SshChannelExtendedDataMode.xml' path='docs/member[@name="SshChannelExtendedDataMode.Discard"]/*' />
        Discard = 0,
        /// <include file='SshChannelExtendedDataMode.xml' path='docs/member[@name="SshChannelExtendedDataMode.TreatAsNormalData"]/*' />
        TreatAsNormalData = 1,
	}
}
