using Rebex.Net;

namespace Rebex.TerminalEmulation
{
    /// <summary>
    /// IShellChannelFactory interface.
    /// </summary>
    /// <remarks>
    /// Terminals (consoles) are most often than not instantiated on top
    /// of a network connection (i.e. SSH, FTP/S, Telnet). Since terminal
    /// does need to transmit/receive data, it is mandatory that network
    /// connection is established.
    /// <para>
    /// <b>IShellChannelFactory</b> interface is implemented by classes
    /// which <i>create console instances</i>. This can be <see cref='SshSession'/>,
    /// <see cref='FtpSession'/>, <see cref='TelnetSession'/>.
    /// </para>
    /// </remarks>
    public interface IShellChannelFactory
    {
        /// <include file='IShellChannelFactory.xml' path='docs/member[@name="IShellChannelFactory.CreateShellChannel(TerminalOptions,int,int)"]/*' />
        ShellChannel CreateShellChannel(TerminalOptions options, int columns, int rows);
    } 
}
