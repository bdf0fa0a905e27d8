using System;

namespace Rebex.Net
{
	/// <summary>
	/// Provides data for the Closed events.
	/// </summary>
	[Serializable]
	public class SshConnectionState
	{
		/// <summary>
		/// Both fields are readonly, so an instance never changes after construction.
		/// </summary>
		private readonly bool _connected;
		private readonly int _errorCode;

		/// <summary>
		/// Internal, so only this assembly creates states.
		/// </summary>
		internal SshConnectionState(bool connected, int errorCode)
		{
			_connected = connected;
			_errorCode = errorCode;
		}

		/// <summary>
		/// One shared instance for the connected case, with error code 0. It can be shared because
		/// it is immutable.
		/// </summary>
		internal static readonly SshConnectionState ConnectedState = new SshConnectionState(true, 0);

		/// <summary>
		/// A value specifying whether the connection is oppened or not.
		/// </summary>
		public bool Connected
		{
			get { return _connected; }
		}

		/// <summary>
		/// Ssh native error code.
		/// </summary>
		public int NativeErrorCode
		{
			get { return _errorCode; }
		}
	}
}
