using System;

namespace Rebex.Net
{
    /// <include file='SshOptions.xml' path='docs/member[@name="SshOptions"]/SshOptions/*' />
    [Flags]
    public enum SshOptions
    {
        /// <include file='SshOptions.xml' path='docs/member[@name="SshOptions.None"]/*' />
        None = 0x0000,

        /// <overloads>
        /// <summary>
        /// Do not fragment channel packets to current MTU.
        /// </summary>
        /// <remarks>
        /// <note>
        /// This setting might cause interoperability problems.
        /// </note>
        /// </remarks>
        /// </overloads>
        /// <include file='SshOptions.xml' path='docs/member[@name="SshOptions.DoNotSplitChannelPackets"]/*' />
        DoNotSplitChannelPackets = 0x0001,

        /// <include file='SshOptions.xml' path='docs/member[@name="SshOptions.WaitForServerWelcomeMessage"]/*' />
        WaitForServerWelcomeMessage = 0x10000,

        /// <include file='SshOptions.xml' path='docs/member[@name="SshOptions.TryPasswordFirst"]/*' />
        TryPasswordFirst = 0x20000
    }
}
