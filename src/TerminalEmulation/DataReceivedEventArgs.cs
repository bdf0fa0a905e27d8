using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the DataReceived event.
	/// </summary>
	public class DataReceivedEventArgs : EventArgs
	{
		private readonly string _data;
		private readonly string _rawData;

		internal DataReceivedEventArgs(string data, string rawData)
		{
			_data = data;
			_rawData = rawData;
		}

		/// <summary>
		/// Gets the received text.
		/// </summary>
		public string Data
		{
			get { return _data; }
		}

		/// <summary>
		/// Gets the received text with its control sequences.
		/// </summary>
		public string RawData
		{
			get { return _rawData; }
		}
	}
}
