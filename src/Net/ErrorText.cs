/*
 * Collects fixed message texts for SSH errors as constants, so the same wording is shared wherever
 * they are raised; SshTerminalControl, for example, passes AlreadyConnected to SshException.
 */
namespace Rebex.Net
{
    /// <summary>
    /// Error messages used by the SSH classes.
    /// </summary>
    internal class ErrorText
    {
        public const string PasswordOrKeyRequired = "Either private key or password must be specified.";
        public const string NotConnected = "Not connected to the server.";
        public const string NotAuthenticated = "Not authenticated to the server.";
        public const string AlreadyConnecting = "Already connecting to the server.";
        public const string AlreadyConnected = "Already connected to the server.";
        public const string AlreadyAuthenticated = "Already authenticated to the server.";
        public const string GssApiTargetHostRequired = "Target host name needs to be specified for GSSAPI authentication.";
        public const string DisposedDuringOperation = "Ssh object was disposed while an operation was in progress.";

        /// <summary>
        /// The private constructor keeps the class from being instantiated, so only its constants
        /// are read.
        /// </summary>
        private ErrorText()
        {
        }
    }
}
