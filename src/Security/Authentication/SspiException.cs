using System.Runtime.InteropServices;

namespace Rebex.Security.Authentication
{
	/// <summary>
	/// Represents an exception from SSPI as a <see cref="ExternalException" />, along with the error code the system returned.
	/// </summary>
	public class SspiException : ExternalException
	{
		/// <summary>
		/// error becomes the ExternalException ErrorCode.
		/// </summary>
		internal SspiException(string message, int error) : base(message, error)
		{
		}
	}
}
