using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Provides data for the Copying and Pasting events; a handler may change the text, or set it
	/// to null to cancel.
	/// </summary>
	public class ClipboardOperationEventArgs : EventArgs
	{
		internal ClipboardOperationEventArgs(string text)
		{
			Text = text;
		}

		/// <summary>
		/// Gets or sets the copied or pasted text.
		/// </summary>
		public string Text { get; set; }
	}
}
