using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Reads decoded characters from the remote side.
	/// </summary>
	internal interface IChannelReader
	{
		/// <summary>Characters are buffered or the channel is connected.</summary>
		bool V { get; }

		/// <summary>Waits for data: 1 available, 0 timeout, -1 closed.</summary>
		int AB(int microseconds);

		/// <summary>Current encoding.</summary>
		Encoding FB { get; }

		/// <summary>Updates the encoding from the options; true when it changed.</summary>
		bool EB();

		/// <summary>Reads the next character; false when none is available.</summary>
		bool BB(out char c, out int remaining);

		/// <summary>Exit code of a remote command, when known.</summary>
		int? CB { get; }

		/// <summary>Closes the channel.</summary>
		void DB();
	}
}
