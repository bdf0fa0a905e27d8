using System;
using Rebex.Net;
using Rebex.TerminalEmulation;
using Rebex.IO;

namespace Rebex.Net
{
    /// <summary>
    /// Provides a Shell channel that can be passed to the TerminalEmulator component.
    /// </summary>
    /// <exclude />
    /// <threadsafety static="true" instance="false" />
    internal class SshShellChannel : ShellChannel
    {
        /// <exclude />
        public const string A = "vt100";

        /// <exclude />
        public const int B = 80;

        /// <exclude />
        public const int C = 25;

        private Ssh ssh;
        private SshChannel channel;
        private bool closed;

        private readonly ShellChannelOptions options;

        private readonly TerminalOptions terminalOptions;

        /// <exclude/>
        internal SshShellChannel(Ssh ssh, SshChannel channel, ShellChannelOptions options) : this(ssh, channel, options, null) { }

        /// <exclude/>
        internal SshShellChannel(Ssh ssh, SshChannel channel, ShellChannelOptions options,
            TerminalOptions terminalOptions)
        {
            this.ssh = ssh;
            this.channel = channel;
            this.options = options;
            this.terminalOptions = terminalOptions;
        }

        /// <summary>
        /// Single ASCII control bytes: Ctrl+C (0x03), Ctrl+X (0x18) and Ctrl+Z (0x1A), used as
        /// alternative break sequences.
        /// </summary>
        private static readonly byte[] controlC = { 0x03 };
        private static readonly byte[] controlX = { 0x18 };
        private static readonly byte[] controlZ = { 0x1A };

        /// <summary>
        /// Gets options used to create the shell channel.
        /// </summary>
        /// <remarks>
        /// Provides access to options like terminal name, terminal modes, terminal size,
        /// or environment variables. The object should be regarded as immutable.
        /// </remarks>
        public override ShellChannelOptions Options
        {
            get
            {
                // Returned as stored, not copied, so callers must not modify it.
                return this.options;
            }
        }

        /// <summary>
        /// Gets the number of bytes of data available for reading.
        /// </summary>
        public override int Available
        {
            get
            {
                return this.channel.GetAvailable();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the connection is active.
        /// </summary>
        public override bool Connected
        {
            get
            {
                // Unread data keeps the channel reported as connected even after it closes, so the
                // emulator drains the remaining output before treating the session as ended.
                if (this.channel.GetAvailable() > 0)
                    return true;

                return (this.channel.State == SshChannelState.Connected && !this.closed);
            }
        }

        /// <summary>
        /// Gets exit code of the remote terminal. This property contains real value only after the remote
        /// application exits.
        /// </summary>
        public override int ExitCode
        {
            get
            {
                // ExitStatus stays null until the remote application exits, so 0 is returned both
                // before exit and for a real exit code of 0.
                SshChannelExitStatus exitStatus = channel.ExitStatus;
                if (exitStatus == null)
                    return 0;
                else
                    return (int)exitStatus.ExitCode;
            }
        }

        /// <summary>
        /// Gets actual terminal width [in columns], as assigned by the server.
        /// </summary>
        public override int TerminalWidth
        {
            get
            {
                return this.channel.TerminalWidth;
            }
        }

        /// <summary>
        /// Gets actual terminal height [in rows], as assigned by the server.
        /// </summary>
        public override int TerminalHeight
        {
            get
            {
                return this.channel.TerminalHeight;
            }
        }

        /// <summary>
        /// Gets the current connection state.
        /// </summary>
        public override ShellChannelState GetConnectionState()
        {
            // Locks on the channel object, the same lock Poll takes, so a state check and a poll
            // never interleave on this instance.
            lock (this.channel)
            {
                // Buffered data takes priority over the channel state and the closed flag,
                // matching Connected.
                if (this.channel.GetAvailable() > 0)
                {
                    //wait for all data in channel to be read
                    return ShellChannelState.Connected; 
                }
                else if (this.channel.State == SshChannelState.Connected && !this.closed)
                {
                    return ShellChannelState.Connected;
                }
                else
                {
                    return ShellChannelState.NotConnected; 
                }
            }
        }

        // poll channel

        /// <summary>
        /// Polls the channel and waits until data are available for reading.
        /// </summary>
        /// <param name="microSeconds">The timeout in microseconds.</param>
        /// <returns>
        /// The channel state after waiting for the data.
        /// </returns>
        public override PollResult Poll(int microSeconds)
        {
            lock (this.channel)
            {
                // A read-ready poll with nothing available means the remote side closed, which is
                // why readiness alone is not reported as data.
                if (!this.channel.Poll(microSeconds, SocketSelectMode.SelectRead))
                {
                    // no data
                    return PollResult.NoData;
                }
                else
                {
                    if (this.channel.Available > 0)
                    {
                        // some data are available (could be the last chance to read)
                        return PollResult.DataAvailable;
                    }
                    else
                    {
                        // socket has been closed
                        return PollResult.Closed;
                    }
                }
            }
        }

        /// <summary>
        /// Sends data to this Shell channel.
        /// </summary>
        /// <param name="buffer">Buffer containing the data.</param>
        /// <param name="offset">Offset of the data in the buffer.</param>
        /// <param name="count">Number of bytes to send.</param>
        /// <returns>Actual count of bytes sent.</returns>
        public override int Send(byte[] buffer, int offset, int count)
        {
            int sent = this.channel.Send(buffer, offset, count);
            // Logs the count the channel reports as sent, not the requested count, and dumps only
            // that range of the buffer.
            this.ssh.LogDebug(LogLevel.Verbose, "Info", "Sent {0} bytes of data.", sent);
            this.ssh.LogDebug(LogLevel.Verbose, "Info", "Sent data: ", buffer, offset, sent);
            return sent;
        }

        /// <summary>
        /// Reads data from this Shell channel.
        /// </summary>
        /// <param name="buffer">Input buffer.</param>
        /// <param name="offset">Offset of the data in the buffer.</param>
        /// <param name="count">Maximal number of bytes to read.</param>
        /// <returns>Actual number of bytes read.</returns>
        public override int Receive(byte[] buffer, int offset, int count)
        {
            int received = this.channel.Receive(buffer, offset, count);
            // A zero count is logged as well, so an empty read shows up in the verbose log.
            this.ssh.LogDebug(LogLevel.Verbose, "Info", "Received {0} bytes of data.", received);
            this.ssh.LogDebug(LogLevel.Verbose, "Info", "Received data: ", buffer, offset, received);
            return received;
        }
        
        /// <summary>
        /// Changes terminal size.
        /// </summary>
        /// <param name="width">Terminal width (in columns).</param>
        /// <param name="height">Terminal height (in lines).</param>
        public override void SetTerminalSize(int width, int height)
        {
            // The size is logged as requested; TerminalWidth and TerminalHeight report what the
            // server assigned, which may differ.
            this.channel.SetTerminalSize(width, height);
            this.ssh.LogDebug(LogLevel.Verbose, "Info", "Set terminal size to {0}x{1}.", width, height);
        }

        /// <summary>
        /// Sends 'break' code to the server.
        /// </summary>
        /// <param name="breakLength">Break length in milliseconds. See <see cref="Ssh.SendBreak">Ssh.SendBreak</see>
        /// for more details.</param>
        /// <exclude/>
        public override void SendBreak(int breakLength)
        {
				// Null terminal options fall back to Default, which takes the default branch and
				// sends an SSH break.
				Rebex.TerminalEmulation.BreakSequence sequence = Rebex.TerminalEmulation.BreakSequence.Default;
				if (this.terminalOptions == null)
				sequence = Rebex.TerminalEmulation.BreakSequence.Default;
				else
				sequence = this.terminalOptions.BreakSequence;
			switch (sequence)
			{
				// Any sequence not listed below, Default included, sends an SSH break of the given
				// length; the control-key branches ignore breakLength.
				default:
					this.channel.SendBreak(breakLength);
					break;
				case BreakSequence.ControlC:
					// Goes through this.Send rather than the channel so the control byte is logged
					// like any other sent data.
					this.Send(controlC, 0, controlC.Length);
					break;
				case BreakSequence.ControlX:
					this.Send(controlX, 0, controlX.Length);
					break;
				case BreakSequence.ControlZ:
					this.Send(controlZ, 0, controlZ.Length);
					break;
			}
        }
		 

        /// <summary>
        /// Gets a value indicating whether extended data will be processed as a regular data.
        /// </summary>
        public override bool TreatExtendedDataAsNormal
        {
            get
            {
                return (this.channel.ExtendedDataMode == SshChannelExtendedDataMode.TreatAsNormalData);
            }

            set
            {
                if (value)
                {
                    this.channel.ExtendedDataMode = SshChannelExtendedDataMode.TreatAsNormalData;
                }
                else 
                {
                    // Turning the option off discards extended data instead of delivering it
                    // separately.
                    this.channel.ExtendedDataMode = SshChannelExtendedDataMode.Discard;
                }
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <remarks>
        /// Calling this method again after the channel has been closed has no effect.
        /// </remarks>
        public override void Close()
        {
            // Repeat calls return here, so the channel is closed at most once.
            if (this.closed)
                return;

            if (this.channel != null)
                this.channel.Close();

            // Set only after the channel closes without throwing, so a failed close can be
            // retried; it is also set when there is no channel.
            this.closed = true;
        }
    }
}
