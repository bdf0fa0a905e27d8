namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Sends data to the remote side.
	/// </summary>
	internal interface IChannelWriter
	{
		void W(string data);

		void W(byte[] data, int offset, int count);
	}
}
