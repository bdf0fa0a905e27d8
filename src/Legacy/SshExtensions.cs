using System;
using System.ComponentModel;

using Rebex.Net;
using Rebex.TerminalEmulation;

namespace Rebex.Legacy
{
	/// <summary>
	/// Class containing Asynchronous Event-Based Ssh methods. Please use the <b>*Async</b> variants. 
	/// </summary>
    public static class SshExtensions
	{
        #region Connect
        /// <summary>
        /// Begins an asynchronous connect operation.  To complete the connect operation,
        /// call <see cref="A:EndConnect"/>.  The connect operation will be completed
        /// when either the connection is successful or the connect attempt has failed due to 
        /// a timeout or an error.  After a successful completion of <b>EndConnect</b> method, 
        /// use the Login method to authenticate to the server.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="serverName">Server name or IP address of the SSH server.</param>
        /// <param name="callback">
        /// Asynchronous callback the runtime executes
        /// after the connection has been completed or failed.
        /// </param>
        /// <param name="state">
        /// An object containing information about the connect.
        /// </param>
        /// <returns>An IAsyncResult that references the connect.</returns>
        public static IAsyncResult BeginConnect(
            this Ssh instance, string serverName,
            AsyncCallback callback, object state)
        {
            // Every member of this class only forwards to the matching internal member of Ssh. It
            // keeps the older Begin/End call style available as extension methods. Each Begin call
            // is meant to be paired with its End counterpart on the same instance.
            return instance.BeginConnect(serverName, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous connect operation.  To complete the connect operation,
        /// call <see cref="A:EndConnect"/>.  The connect operation will be completed
        /// when either the connection is successful or the connect attempt has failed due to 
        /// a timeout or an error.  After a successful completion of <b>EndConnect</b> method, 
        /// use the Login method to authenticate to the server.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="serverName">Server name or IP address of the SSH server.</param>
        /// <param name="serverPort">Port of the SSH server.</param>
        /// <param name="callback">
        /// Asynchronous callback the runtime executes
        /// after the connection has been completed or failed.
        /// </param>
        /// <param name="state">
        /// An object containing information about the connect.
        /// </param>
        /// <returns>An IAsyncResult that references the connect.</returns>
        public static IAsyncResult BeginConnect(
            this Ssh instance, string serverName, int serverPort,
            AsyncCallback callback, object state)
        {
            // Forwards unchanged. This overload differs from the one above only in passing an
            // explicit port.
            return instance.BeginConnect(serverName, serverPort, callback, state);
        }

        /// <summary>
        /// Never and Browsable(false) hide this overload from IntelliSense and the property grid,
        /// but callers can still compile against it.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        /// <summary>
        /// This method is deprecated, please call 
        /// <see cref="A:BeginConnect(System.String,System.Int32,System.AsyncCallback,System.Object)"/> instead.
        /// </summary>
        [Obsolete("This overload of the Connect method is deprecated. " +
            "Please use another variant and specify parameters using Settings.SshParameters instead.", false)]
        public static IAsyncResult BeginConnect(
            this Ssh instance, string serverName, int serverPort, SshParameters parameters,
            AsyncCallback callback, object state)
        {
            // SshParameters are passed per call here, not read from Settings.SshParameters as the
            // other overloads expect.
            return instance.BeginConnect(serverName, serverPort, parameters, callback, state);
        }

        /// <summary>
        /// Ends an asynchronous connect operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="asyncResult">An IAsyncResult that stores information about the
        /// asynchronous operation.</param>
        public static void EndConnect(this Ssh instance, IAsyncResult asyncResult)
        {
            // By the Begin/End convention, this is where the outcome of the connect attempt is
            // collected. Pass only the IAsyncResult returned by BeginConnect.
            instance.EndConnect(asyncResult);
        }
        #endregion

        #region Disconnect
        /// <summary>
        /// Begins an asynchronous disconnect operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="callback">
        /// Asynchronous callback the runtime executes
        /// after the connection has been completed or failed.
        /// </param>
        /// <param name="state">
        /// An object containing information about the connection.
        /// </param>
        /// <returns>An IAsyncResult that references the connection.</returns>
        public static IAsyncResult BeginDisconnect(this Ssh instance, AsyncCallback callback, object state)
        {
            // Forwards unchanged. The callback and state are handed over as they are.
            return instance.BeginDisconnect(callback, state);
        }

        /// <summary>
        /// Ends an asynchronous disconnect operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="asyncResult">An IAsyncResult that stores information about the
        /// asynchronous operation.</param>
        public static void EndDisconnect(this Ssh instance, IAsyncResult asyncResult)
        {
            // Collects the result of BeginDisconnect. The asyncResult must come from that call.
            instance.EndDisconnect(asyncResult);
        }
        #endregion

        #region Login

        /// <summary>
        /// Begins an asynchronous login operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="userName">The user's name.</param>
        /// <param name="password">The user's password.</param>
        /// <param name="callback">
        /// Asynchronous callback the runtime executes
        /// after the connection has been completed or failed.
        /// </param>
        /// <param name="state">
        /// An object containing information about the connection.
        /// </param>
        /// <returns>An IAsyncResult that references the asynchronous operation.</returns>
        public static IAsyncResult BeginLogin(this Ssh instance, string userName, string password,
                                              AsyncCallback callback, object state)
        {
            // Password-only login. Login is meant to follow a successful EndConnect.
            return instance.BeginLogin(userName, password, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous login operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="userName">The user's name.</param>
        /// <param name="privateKey">The user's ssh key private key. 
        /// Set to <b>null</b> to disable public key authentication for this login.</param>
        /// <param name="callback">
        /// Asynchronous callback the runtime executes
        /// after the connection has been completed or failed.
        /// </param>
        /// <param name="state">
        /// An object containing information about the connection.
        /// </param>
        /// <returns>An IAsyncResult that references the asynchronous operation.</returns>
        public static IAsyncResult BeginLogin(this Ssh instance, string userName, SshPrivateKey privateKey,
                                              AsyncCallback callback, object state)
        {
            // Key-only login. Per the parameter note, null disables public key authentication, so
            // a null key gives this overload no credential of its own.
            return instance.BeginLogin(userName, privateKey, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous login operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="userName">The user's name.</param>
        /// <param name="password">The user's password.</param>
        /// <param name="privateKey">The user's ssh private key. 
        /// Set to <b>null</b> to disable public key authentication for this login.</param>
        /// <param name="callback">
        /// Asynchronous callback the runtime executes
        /// after the connection has been completed or failed.
        /// </param>
        /// <param name="state">
        /// An object containing information about the connection.
        /// </param>
        /// <returns>An IAsyncResult that references the asynchronous operation.</returns>
        public static IAsyncResult BeginLogin(this Ssh instance, string userName,
                                              string password, SshPrivateKey privateKey,
                                              AsyncCallback callback, object state)
        {
            // Combined login. Both the password and the key are forwarded, and which one is tried
            // is decided inside Ssh.
            return instance.BeginLogin(userName, password, privateKey, callback, state);
        }

        /// <summary>
        /// Begins an asynchronous login operation using GSSAPI credentials.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="credentials">The GSSAPI credentials to use for authentication.</param>
        /// <param name="callback">
        /// Asynchronous callback the runtime executes
        /// after the connection has been completed or failed.
        /// </param>
        /// <param name="state">
        /// An object containing information about the connection.
        /// </param>
        /// <returns>An IAsyncResult that references the asynchronous operation.</returns>
        public static IAsyncResult BeginLogin(this Ssh instance, SshGssApiCredentials credentials,
                                              AsyncCallback callback, object state)
        {
            // GSSAPI login. ErrorText.GssApiTargetHostRequired suggests a target host name is
            // needed for this path.
            return instance.BeginLogin(credentials, callback, state);
        }

        /// <summary>
        /// Ends an asynchronous login operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="asyncResult">An IAsyncResult that stores information about the
        /// asynchronous operation.</param>
        public static void EndLogin(this Ssh instance, IAsyncResult asyncResult)
        {
            // Completes whichever BeginLogin overload produced asyncResult.
            instance.EndLogin(asyncResult);
        }
        #endregion

        #region command (start, run)
        /// <summary>
        /// Begins an asynchronous start of a remote command or a subsystem.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="command">The command to execute.</param>
        /// <param name="callback">
        /// Optional asynchronous callback the runtime executes
        /// when the shell or an error occurs.
        /// </param>
        /// <param name="state">
        /// Optional object containing information about the command, optional callback
        /// or these parameters.
        /// </param>
        /// <returns>An IAsyncResult that references the asynchronous command</returns>
        public static IAsyncResult BeginStartCommand(
            this Ssh instance, string command, AsyncCallback callback, object state)
        {
            // Starts the command and hands back a Shell through EndStartCommand, rather than the
            // command's output.
            return instance.BeginStartCommand(command, callback, state);
        }

        /// <summary>
        /// Ends an asynchronous Start command.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="asyncResult">An <b>IAsyncResult</b> that stores information about the
        /// asynchronous operation.</param>
        public static Shell EndStartCommand(this Ssh instance, IAsyncResult asyncResult)
        {
            // Returns the Shell for the started command. Reading its output is up to the caller.
            return instance.EndStartCommand(asyncResult);
        }

        /// <summary>
        /// Begins an asynchronous run of a remote command
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="command">The command to execute.</param>
        /// <param name="callback">
        /// Optional asynchronous callback the runtime executes when operation is complete
        /// </param>
        /// <param name="state">An object containing information about the command</param>
        /// <returns>IAsyncResult that references the asynchronous command</returns>
        public static IAsyncResult BeginRunCommand(
            this Ssh instance, string command, AsyncCallback callback, object state)
        {
            // Unlike BeginStartCommand, this runs the command to completion, and EndRunCommand
            // yields its output as a string.
            return instance.BeginRunCommand(command, callback, state);
        }

        /// <summary>
        /// Ends an asynchronous run command.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="asyncResult">An <b>IAsyncResult</b> that stores information about the
        /// asynchronous operation.</param>
        public static string EndRunCommand(this Ssh instance, IAsyncResult asyncResult)
        {
            // Returns the command's text result rather than a Shell.
            return instance.EndRunCommand(asyncResult);
        }
        #endregion

        #region shell
        /// <summary>
        /// Asynchronously open a remote shell to allow interactive interface to a remote SSH server.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="mode">A value of one or more members of the 
        /// <see cref="ShellMode"/> enumeration that specify the supported modes.</param>
        /// <param name="callback">Optional AsyncCallback method to call when the shell
        /// is started.</param>
        /// <param name="state">An object containing state information for this request.</param>
        /// <returns>An RSSH_IAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartShell(
            this Ssh instance, ShellMode mode, AsyncCallback callback, object state)
        {
            // mode may combine several ShellMode flags and is forwarded unchanged.
            return instance.BeginStartShell(mode, callback, state);
        }

        /// <summary>
        /// Completes an asynchronous Start Shell operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="asyncResult">An <b>IAsyncResult</b> that stores information about the
        /// asynchronous operation.</param>
        public static Shell EndStartShell(this Ssh instance, IAsyncResult asyncResult)
        {
            // Completes BeginStartShell and returns the opened Shell.
            return instance.EndStartShell(asyncResult);
        }
        #endregion

        #region scripting
        /// <summary>
        /// Opens a remote shell in command mode to allow interactive interface to a remote SSH server.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="callback">The method to call when the shell
        /// is started.</param>
        /// <param name="state">An object containing state information for this request.</param>
        /// <returns>An SshAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartScripting(
            this Ssh instance, AsyncCallback callback, object state)
        {
            // Overload without a command or options. Any defaults are chosen inside Ssh.
            return instance.BeginStartScripting(callback, state);
        }

        /// <summary>
        /// Opens a remote shell in command mode to allow interactive interface to a remote SSH server.
        /// A specified command is executed automatically when the shell is ready.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="command">Command that will be automatically executed when the shell is ready.</param>
        /// <param name="callback">The method to call when the shell
        /// is started. (Not required)</param>
        /// <param name="state">An object containing state information for this request.
        /// (Not required)</param>
        /// <returns>An SshAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartScripting(
            this Ssh instance, string command, AsyncCallback callback, object state)
        {
            // The command is forwarded so it runs once the shell is ready.
            return instance.BeginStartScripting(command, callback, state);
        }

        /// <summary>
        /// Opens a remote shell in command mode to allow interactive interface to a remote SSH server.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="options">Specifies options like the valid cursor movements for the remote shell.
        /// (Not required)</param>
        /// <param name="callback">The method to call when the shell
        /// is started. (Not required)</param>
        /// <param name="state">An object containing state information for this request.
        /// (Not required)</param>
        /// <returns>An SshAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartScripting(
            this Ssh instance, TerminalOptions options, AsyncCallback callback, object state)
        {
            // Only terminal options are given. No command is run automatically.
            return instance.BeginStartScripting(options, callback, state);
        }

        /// <summary>
        /// Opens a remote shell in command mode to allow interactive interface to a remote SSH server.
        /// A specified command is executed automatically when the shell is ready.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="command">Command that will be automatically executed when the shell is ready.
        /// (Not required)</param>
        /// <param name="options">Specifies options like the valid cursor movements for the remote shell.
        /// (Not required)</param>
        /// <param name="callback">The method to call when the shell
        /// is started. (Not required)</param>
        /// <param name="state">An object containing state information for this request.
        /// (Not required)</param>
        /// <returns>An SshAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartScripting(this Ssh instance,
            string command, TerminalOptions options, AsyncCallback callback, object state)
        {
            // Combines the automatic command with terminal options.
            return instance.BeginStartScripting(command, options, callback, state);
        }

        /// <summary>
        /// Opens a remote shell in command mode to allow interactive interface to a remote SSH server.
        /// A specified command is executed automatically when the shell is ready.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="command">Command that will be automatically executed when the shell is ready.
        /// (Not required)</param>
        /// <param name="options">Specifies options like the valid cursor movements for the remote shell.
        /// (Not required)</param>
        /// <param name="columns">Specifies the number of characters per line</param>
        /// <param name="rows">Specifies the number of lines in the shell buffer.</param>
        /// <param name="callback">An instance of an AsyncCallback delegate that specifies the method to call when the shell
        /// is started.</param>
        /// <param name="state">An object containing state information that is returned in the RSSH_IAsyncResult created by this method.
        /// (Not required)</param>
        /// <returns>An SshAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartScripting(this Ssh instance, string command,
            TerminalOptions options, int columns, int rows, AsyncCallback callback, object state)
        {
            // Most complete overload. columns and rows are forwarded without any range check here.
            return instance.BeginStartScripting(command, options, columns, rows, callback, state);
        }

        /// <summary>
        /// Completes an asynchronous Start Scripting operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="asyncResult">An <b>IAsyncResult</b> that stores information about the
        /// asynchronous operation.</param>
        public static Scripting EndStartScripting(this Ssh instance, IAsyncResult asyncResult)
        {
            // Completes any of the BeginStartScripting overloads and returns the Scripting object.
            return instance.EndStartScripting(asyncResult);
        }
        #endregion

        #region virtual terminal
        /// <summary>
        /// Opens a remote shell in command mode to allow interactive interface to a remote SSH server.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="callback">The method to call when the shell
        /// is started.</param>
        /// <param name="state">An object containing state information for this request.</param>
        /// <returns>An SshAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartVirtualTerminal(
            this Ssh instance, AsyncCallback callback, object state)
        {
            // Overload without options. Any defaults are chosen inside Ssh.
            return instance.BeginStartVirtualTerminal(callback, state);
        }

        /// <summary>
        /// Opens a remote shell in command mode to allow interactive interface to a remote SSH server.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="options">Specifies options like the valid cursor movements for the remote shell.
        /// (Not required)</param>
        /// <param name="callback">The method to call when the shell
        /// is started. (Not required)</param>
        /// <param name="state">An object containing state information for this request.
        /// (Not required)</param>
        /// <returns>An SshAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartVirtualTerminal(
            this Ssh instance, TerminalOptions options, AsyncCallback callback, object state)
        {
            // Options are forwarded, and the terminal size is left to Ssh.
            return instance.BeginStartVirtualTerminal(options, callback, state);
        }

        /// <summary>
        /// Opens a remote shell in command mode to allow interactive interface to a remote SSH server.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="options">Specifies options like the valid cursor movements for the remote shell.
        /// (Not required)</param>
        /// <param name="columns">Specifies the number of characters per line</param>
        /// <param name="rows">Specifies the number of lines in the shell buffer.</param>
        /// <param name="callback">An instance of an AsyncCallback delegate that specifies the method to call when the shell
        /// is started.</param>
        /// <param name="state">An object containing state information that is returned in the RSSH_IAsyncResult created by this method.
        /// (Not required)</param>
        /// <returns>An SshAsyncResult that references the asynchronous request.</returns>
        public static IAsyncResult BeginStartVirtualTerminal(this Ssh instance, TerminalOptions options,
            int columns, int rows, AsyncCallback callback, object state)
        {
            // columns and rows are forwarded without validation.
            return instance.BeginStartVirtualTerminal(options, columns, rows, callback, state);
        }

        /// <summary>
        /// Ends an asynchronous Start Virtual Terminal operation.
        /// </summary>
        /// <param name="instance">Ssh instance</param>
        /// <param name="asyncResult">An <b>IAsyncResult</b> that stores information about the
        /// asynchronous operation.</param>
        public static VirtualTerminal EndStartVirtualTerminal(this Ssh instance, IAsyncResult asyncResult)
        {
            // Completes any BeginStartVirtualTerminal overload and returns the VirtualTerminal.
            return instance.EndStartVirtualTerminal(asyncResult);
        }
        #endregion
    }
}
