using System;

namespace Rebex.TerminalEmulation
{
	/// <include file='BlinkingText.xml' path='docs/member[@name="BlinkingText"]/BlinkingText/*' />
	/// <example>
	/// <code>
	/// ConsoleSettings settings = new ConsoleSettings();
	/// // enabling light text color on blink
	/// settings.BlinkingText |= BlinkingText.LightColor;
	/// </code>
	/// </example>
	[Flags]
	public enum BlinkingText
	{
		/// <overloads>
		/// <summary>
		/// Light color. Color shifted towards white if light versions of such
		/// color are not available.
		/// </summary>
		/// </overloads>
		/// <include file='BlinkingText.xml' path='docs/member[@name="BlinkingText.LightColor"]/*' />
		LightColor = 1 << 0,

		/// <overloads>
		/// <summary>
		/// Italic. If not available, blink = swap foreground and background color.
		/// </summary>
		/// </overloads>
		/// <include file='BlinkingText.xml' path='docs/member[@name="BlinkingText.Italic"]/*' />
		Italic = 1 << 1,

		/// <overloads>
		/// <summary>
		/// Underline. If not available, blink = swap foreground and background color.
		/// </summary>
		/// </overloads>
		/// <include file='BlinkingText.xml' path='docs/member[@name="BlinkingText.Underline"]/*' />
		Underline = 1 << 2,

		/// <overloads>
		/// <summary>
		/// Bold. If not available, blink = swap foreground and background color.
		/// </summary>
		/// </overloads>
		/// <include file='BlinkingText.xml' path='docs/member[@name="BlinkingText.Bold"]/*' />
		Bold = 1 << 3,

		/// <overloads>
		/// <summary>
		/// Swap foreground and background color
		/// </summary>
		/// </overloads>
		/// <include file='BlinkingText.xml' path='docs/member[@name="BlinkingText.InverseColor"]/*' />
		InverseColor = 1 << 4,

		/// <overloads>
		/// <summary>
		/// Light background color. Color shifted towards white if light version of
		/// such color is not available.
		/// </summary>
		/// </overloads>
		/// <include file='BlinkingText.xml' path='docs/member[@name="BlinkingText.LightBackColor"]/*' />
		LightBackColor = 1 << 5,
	}
}
