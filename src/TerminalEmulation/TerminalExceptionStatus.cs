namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Kind of a <see cref="TerminalException"/>; UnclassifiableError is the default.
	/// </summary>
	public enum TerminalExceptionStatus
	{
		UnclassifiableError = 0,
		OperationFailure,
		ProcessingError,
		ReceivingError,
		Timeout
	}
}
