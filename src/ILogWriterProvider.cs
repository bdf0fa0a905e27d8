namespace Rebex
{
	/// <summary>
	/// An object that hands out the log writer its entries go to.
	/// </summary>
	public interface ILogWriterProvider
	{
		ILogWriter LogWriter { get; }
	}
}
