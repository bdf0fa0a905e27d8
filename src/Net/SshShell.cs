using Rebex.TerminalEmulation;

namespace Rebex.Net
{
    /// <summary>
    /// Shell running over an SSH channel.
    /// </summary>
    internal class SshShell : Shell
    {
        /// <summary>
        /// Wraps the SSH channel in an SshShellChannel before handing it to the Shell base.
        /// </summary>
        internal SshShell(Ssh ssh, SshChannel channel, ShellChannelOptions options)
            : base(new SshShellChannel(ssh, channel, options))
        {
        }

        /// <summary>
        /// Internal entry point that only forwards to DetectKnownShell.
        /// </summary>
        internal void DetectShell()
        {
            DetectKnownShell();
        }
    }
}
