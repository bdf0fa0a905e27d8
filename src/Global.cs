using System;

namespace Rebex
{
	/// <summary>
	/// Library-wide setup and version information.
	/// </summary>
	internal static class Global
	{
		/// <summary>
		/// Called by each session before it does anything else. The libraries need no one-time
		/// setup on this platform yet, so there is nothing to run here.
		/// </summary>
		public static void EnsureInitialized()
		{
		}

		/// <summary>
		/// The version of the assembly that holds the type.
		/// </summary>
		public static Version GetVersion(Type type)
		{
			return type.Assembly.GetName().Version;
		}
	}
}
