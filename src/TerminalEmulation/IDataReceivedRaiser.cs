using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Receives the data the terminal processed, for the DataReceived event.
	/// </summary>
	internal interface IDataReceivedRaiser
	{
		/// <summary>
		/// True when any handler is attached, so the received data must be recorded.
		/// </summary>
		bool HasDataReceivedEvents { get; }

		/// <summary>
		/// Hands the received data and the text written to the screen to the handlers.
		/// </summary>
		void SendToEvents(StringBuilder sb, StringBuilder rsb);
	}
}
