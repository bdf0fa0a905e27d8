namespace Rebex.Net
{
	/// <summary>
	/// Values are the level byte of an alert (RFC 5246 7.2).
	/// </summary>
	internal enum TlsAlertLevel
	{
		Warning = 1,
		Fatal = 2
	}
}
