using System;

namespace Rebex.Net
{
    /// <summary>
    /// Represents settings of the <see cref="Ssh"/> class.
    /// </summary>
    [Serializable]
    public class SshSettings
    {
        /// <summary>
        /// Constructs a new instance of <see cref="SshSettings"/> class and initializes its properties.
        /// </summary>
        public SshSettings()
        {
            // Settings always start with a non-null SshParameters, but the setter below can still
            // assign null.
            SshParameters = new SshParameters();
        }

        /// <summary>
        /// Returns copy of this instance.
        /// </summary>
        public SshSettings Clone()
        {
            // MemberwiseClone is shallow, so the clone shares the same SshParameters object.
            // Changing that object affects both settings.
            return (SshSettings)MemberwiseClone();
        }

        /// <summary>
        /// Contains SSH parameters of the connection.
        /// </summary>
        public SshParameters SshParameters { get; set; }

        /// <summary>
        /// Determines if events <b>Closed</b>, <b>ReceivedCommandData</b>, <b>ReceivedCommandEnd</b>, <b>TerminalDataReceived</b>,
        /// <b>SubsystemDataReceived</b>, <b>ExitReceived</b>, <b>DetectedKnownShell</b>, <b>DetectedShellPrompt</b>
        /// are fired from current thread, or if they are fired from creators thread.
        /// Default value is <b>false</b>.
        /// </summary>
        public bool RaiseEventsFromCurrentThread { get; set; }

        /// <summary>
        /// Determines if session should wait for server welcome before sending it's own welcome message.
        /// </summary>
        public bool WaitForServerWelcomeMessage { get; set; }

        /// <summary>
        /// Determines if password authentication should be preferred before private key authentication.
        /// The default is <c>False</c>.
        /// </summary>
        public bool TryPasswordFirst { get; set; }
    }
}
