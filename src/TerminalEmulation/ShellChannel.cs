namespace Rebex.TerminalEmulation
{
    /// <summary>
    /// Represents a shell (terminal) channel connection.
    /// </summary>
    public abstract class ShellChannel
    {
        /// <summary>
        /// Gets the options used to establish the connection.
        /// </summary>
        public abstract ShellChannelOptions Options { get; }

        /// <summary>
        /// Returns number of bytes waiting to be read from the channel input buffer
        /// without blocking.
        /// </summary>
        public abstract int Available { get; }

        /// <summary>
        /// Indicates whether underlying connection is still established.
        /// </summary>
        public abstract bool Connected { get; }

        /// <summary>
        /// Gets terminal width specified when opening shell connection.
        /// </summary>
        public abstract int TerminalWidth { get; }

        /// <summary>
        /// Gets terminal height specified when opening shell connection.
        /// </summary>
        public abstract int TerminalHeight { get; }

        /// <summary>
        /// Gets the current connection state.
        /// </summary>
        public abstract ShellChannelState GetConnectionState();

        /// <summary>
        /// Waits while specified data are sent to or available to read from the channel.
        /// </summary>
        public abstract PollResult Poll(int microSeconds);

        /// <summary>
        /// Sends the specified chunk of data to the channel.
        /// </summary>
        public abstract int Send(byte[] buffer, int offset, int count);

        /// <summary>
        /// Reads the specified amount of data from the channel.
        /// </summary>
        public abstract int Receive(byte[] buffer, int offset, int count);

        /// <summary>
        /// Sets the size of terminal.
        /// </summary>
        public abstract void SetTerminalSize(int width, int height);

        /// <summary>
        /// Sends a break condition.
        /// </summary>
        public virtual void SendBreak(int breakLength)
        {
        }

        /// <summary>
        /// Closes channel and underlying transport - socket, stream or another data carrier.
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// When overridden in derived class, returns exit code of shell command execution.
        /// </summary>
        public virtual int ExitCode
        {
            // Derived channels without an exit code report 0.
            get { return 0; }
        }

        /// <summary>
        /// If the derived channel type does not explicitly specify how to deal with extended data, 
        /// this property says if it shall be treated as normal data.
        /// </summary>
        public virtual bool TreatExtendedDataAsNormal
        {
            // The setter ignores its value, so this stays false unless a derived class overrides
            // it.
            get { return false; }
            set { }
        }

        #region constructors
        protected ShellChannel() { }
        #endregion
    }
}
