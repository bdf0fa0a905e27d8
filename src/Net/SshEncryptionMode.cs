using System;

namespace Rebex.Net
{
    /// <include file='SshEncryptionMode.xml' path='docs/member[@name="SshEncryptionMode"]/SshEncryptionMode/*' />
    [Flags]
    public enum SshEncryptionMode
    {
        /// <include file='SshEncryptionMode.xml' path='docs/member[@name="SshEncryptionMode.None"]/*' />
        None = 0x0000,

        /// <include file='SshEncryptionMode.xml' path='docs/member[@name="SshEncryptionMode.CBC"]/*' />
        CBC = 0x0001,

        /// <include file='SshEncryptionMode.xml' path='docs/member[@name="SshEncryptionMode.CTR"]/*' />
        CTR = 0x0002,

        /// <include file='SshEncryptionMode.xml' path='docs/member[@name="SshEncryptionMode.Any"]/*' />
        Any = CBC | CTR,
    }
}
