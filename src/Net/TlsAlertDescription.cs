namespace Rebex.Net
{
	/// <summary>
	/// Values are the description byte of an alert (RFC 5246 7.2).
	/// </summary>
	public enum TlsAlertDescription
	{
		BadRecordMac = 20,
		DecryptionFailed = 21,
		DecodeError = 50
	}
}
