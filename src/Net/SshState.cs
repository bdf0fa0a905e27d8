namespace Rebex.Net
{
    // sessions (RFC 4253)

    /// <include file='SshState.xml' path='docs/member[@name="SshState"]/SshState/*' />
    public enum SshState
    {
        /// <include file='SshState.xml' path='docs/member[@name="SshState.None"]/*' />
        None = 0,

        /// <include file='SshState.xml' path='docs/member[@name="SshState.Connecting"]/*' />
        Connecting = 1,

        /// <include file='SshState.xml' path='docs/member[@name="SshState.KeyExchange"]/*' />
        KeyExchange = 2,

        /// <include file='SshState.xml' path='docs/member[@name="SshState.Ready"]/*' />
        Ready = 4,

        /// <include file='SshState.xml' path='docs/member[@name="SshState.Closed"]/*' />
        Closed = 5
    }
}
