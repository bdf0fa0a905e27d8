namespace Rebex.Net
{
    /// <include file='SshAuthenticationRequestEventHandler.xml' path='docs/member[@name="SshAuthenticationRequestEventHandler"]/SshAuthenticationRequestEventHandler/*' />
    /// <preliminary/>
    public delegate void SshAuthenticationRequestEventHandler(object sender, SshAuthenticationRequestEventArgs e);
}
