using System.Runtime.InteropServices;

namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Represents Win32 SEC_WINNT_AUTH_IDENTITY_W structure.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct AuthIdentity
	{
		/// <summary>
		/// Username.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		internal string User;

		/// <summary>
		/// Username length.
		/// </summary>
		internal int UserLength;

		/// <summary>
		/// Domain.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		internal string Domain;

		/// <summary>
		/// Domain length.
		/// </summary>
		internal int DomainLength;

		/// <summary>
		/// Password.
		/// </summary>
		[MarshalAs(UnmanagedType.LPWStr)]
		internal string Password;

		/// <summary>
		/// Password length.
		/// </summary>
		internal int PasswordLength;

		/// <summary>
		/// Unicode flag.
		/// </summary>
		internal int Flags;

		/// <summary>
		/// Field order must match the native structure under sequential layout. Lengths count
		/// UTF-16 characters without the terminator, and a null string gets 0.
		/// </summary>
		internal AuthIdentity(string username, string password, string domain)
		{
			this.User = username;
			this.UserLength = username == null ? 0 : username.Length;
			this.Password = password;
			this.PasswordLength = password == null ? 0 : password.Length;
			this.Domain = domain;
			this.DomainLength = domain == null ? 0 : domain.Length;
			// The value 2 marks the strings as Unicode, matching their LPWStr marshalling.
			this.Flags = 2;
		}
	}
}
