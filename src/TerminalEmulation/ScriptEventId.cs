namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Kinds of <see cref="ScriptEvent"/>.
	/// </summary>
	public enum ScriptEventId
	{
		/// <summary>Both parts match.</summary>
		And,
		/// <summary>At least one part matches.</summary>
		Or,
		/// <summary>The part does not match.</summary>
		Not,
		/// <summary>The received text ends with the prompt.</summary>
		WaitForPrompt,
		/// <summary>The received text contains a string.</summary>
		WaitForText,
		/// <summary>A screen region contains a string.</summary>
		WaitForRegion,
		/// <summary>The received text matches a regular expression.</summary>
		WaitForRegularExpression,
		/// <summary>Cursor position check.</summary>
		CheckPosition,
		/// <summary>Screen box check.</summary>
		CheckBox,
		/// <summary>No data arrived for the given time.</summary>
		Delay,
		/// <summary>The given time passed since the operation started.</summary>
		Duration,
		/// <summary>The operation timed out.</summary>
		Timeout,
		/// <summary>The channel was closed.</summary>
		CloseStream,
		/// <summary>Sends text.</summary>
		SendText,
		/// <summary>Sends a line.</summary>
		SendLine,
		/// <summary>Writes a line.</summary>
		WriteLine,
		/// <summary>Waits for a service value.</summary>
		WaitForServiceValue,
		/// <summary>Timer.</summary>
		Timer,
		/// <summary>Unsets a service.</summary>
		UnsetService,
		/// <summary>A line ending was received.</summary>
		Line,
		/// <summary>A character was received.</summary>
		Char,
	}
}
