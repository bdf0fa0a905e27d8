namespace Rebex.Net
{
	/// <summary>
	/// Identifies a debug event; the upper 16 bits of a value are its <see cref="TlsDebugEventGroup"/>.
	/// </summary>
	public enum TlsDebugEventType
	{
	}
}
