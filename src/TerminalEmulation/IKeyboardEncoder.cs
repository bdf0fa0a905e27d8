/*
 * Internal contract that turns key presses or text into strings, under settable TerminalOptions.
 */
using System;

namespace Rebex.TerminalEmulation
{
	internal interface IKeyboardEncoder
	{
		TerminalOptions Options { get; set; }

		string Encode(ConsoleKeyInfo key);

		string Encode(string text);
	}
}
