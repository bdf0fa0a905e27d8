using System;

namespace Rebex.Net
{
    /// <include file='SshAuthenticationMethod.xml' path='docs/member[@name="SshAuthenticationMethod"]/SshAuthenticationMethod/*' />
    [Flags]
    public enum SshAuthenticationMethod
    {
        /// <overloads>
        /// <summary>
        /// Specifies that the protocol state machine will never send a
        /// SSH_MSG_USERAUTH_REQUEST message with a method name field of "none-",
        /// and that responding to a SSH_MSG_USERAUTH_REQUEST message with a method
        /// name field of "none" is an acceptable means of password guessing prevention.
        /// </summary>
        /// </overloads>
        /// <include file='SshAuthenticationMethod.xml' path='docs/member[@name="SshAuthenticationMethod.None"]/*' />
        None = 0x0000,

        /// <overloads>
        /// <summary>
        /// Specifies that the PASSWORD authentication method is allowed.
        /// </summary>
        /// </overloads>
        /// <include file='SshAuthenticationMethod.xml' path='docs/member[@name="SshAuthenticationMethod.Password"]/*' />
        Password = 0x0001,

        /// <include file='SshAuthenticationMethod.xml' path='docs/member[@name="SshAuthenticationMethod.KeyboardInteractive"]/*' />
        KeyboardInteractive = 0x0002,

        /// <include file='SshAuthenticationMethod.xml' path='docs/member[@name="SshAuthenticationMethod.PublicKey"]/*' />
        PublicKey = 0x0004,

        /// <include file='SshAuthenticationMethod.xml' path='docs/member[@name="SshAuthenticationMethod.GssapiWithMic"]/*' />
        GssapiWithMic = 0x0008,

        /// <overloads>
        /// <summary>
        /// Specifies that any authentication method can be used.
        /// </summary>
        /// </overloads>
        /// <include file='SshAuthenticationMethod.xml' path='docs/member[@name="SshAuthenticationMethod.Any"]/*' />
        Any = Password | KeyboardInteractive | PublicKey | GssapiWithMic,
    }
}
