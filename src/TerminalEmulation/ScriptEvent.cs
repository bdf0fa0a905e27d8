using System;
using System.Drawing;
using System.Text.RegularExpressions;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Describes what a <see cref="Scripting"/> operation waits for. Events are combined with <see cref="Or(ScriptEvent, ScriptEvent)"/>,
	/// <see cref="And"/> and <see cref="Not"/>; two events with the same kind and parameters are equal.
	/// </summary>
	public class ScriptEvent
	{
		private readonly ScriptEventId id;
		private readonly ScriptEvent first;
		private readonly ScriptEvent second;
		private readonly string text;
		private readonly Regex regex;
		private readonly int miliseconds;
		private object tag;

		internal ScriptEvent(ScriptEventId id, ScriptEvent first, ScriptEvent second, string text, Regex regex, int miliseconds)
		{
			this.id = id;
			this.first = first;
			this.second = second;
			this.text = text;
			this.regex = regex;
			this.miliseconds = miliseconds;
		}

		private ScriptEvent(ScriptEventId id)
			: this(id, null, null, null, null, 0)
		{
		}

		/// <summary>Gets the kind of the event.</summary>
		public ScriptEventId Id { get { return id; } }
		/// <summary>Gets the first part of a composite event.</summary>
		public ScriptEvent First { get { return first; } }
		/// <summary>Gets the second part of a composite event.</summary>
		public ScriptEvent Second { get { return second; } }
		/// <summary>Gets or sets a user object to find the event in <see cref="ScriptMatch"/>.</summary>
		public object Tag { get { return tag; } set { tag = value; } }
		/// <summary>Gets the screen position the event refers to; the events made here refer to none.</summary>
		public Point Position { get { return Point.Empty; } }
		/// <summary>Gets the size of the screen region the event refers to; the events made here refer to none.</summary>
		public Size RegionSize { get { return Size.Empty; } }
		/// <summary>Gets the text to wait for.</summary>
		public string Text { get { return text; } }
		/// <summary>Gets the time of a delay or duration event.</summary>
		public int Miliseconds { get { return miliseconds; } }
		/// <summary>Gets the regular expression to wait for.</summary>
		public Regex Regex { get { return regex; } }

		/// <summary>Matches when either event matches.</summary>
		public static ScriptEvent Or(ScriptEvent first, ScriptEvent second)
		{
			if (first == null)
				throw new ArgumentNullException("first");
			if (second == null)
				throw new ArgumentNullException("second");
			return new ScriptEvent(ScriptEventId.Or, first, second, null, null, 0);
		}

		/// <summary>Matches when any of the events matches.</summary>
		public static ScriptEvent Or(params ScriptEvent[] events)
		{
			if (events == null)
				throw new ArgumentNullException("events");
			if (events.Length == 0)
				throw new ArgumentException("At least one event is required.", "events");

			ScriptEvent result = events[events.Length - 1];
			if (result == null)
				throw new ArgumentNullException("events");
			for (int i = events.Length - 2; i >= 0; i--)
				result = Or(events[i], result);
			return result;
		}

		/// <summary>Matches when both events match.</summary>
		public static ScriptEvent And(ScriptEvent first, ScriptEvent second)
		{
			if (first == null)
				throw new ArgumentNullException("first");
			if (second == null)
				throw new ArgumentNullException("second");
			return new ScriptEvent(ScriptEventId.And, first, second, null, null, 0);
		}

		/// <summary>Matches when the event does not match.</summary>
		public static ScriptEvent Not(ScriptEvent scriptEvent)
		{
			if (scriptEvent == null)
				throw new ArgumentNullException("scriptEvent");
			return new ScriptEvent(ScriptEventId.Not, scriptEvent, null, null, null, 0);
		}

		/// <summary>
		/// Matches when the received text ends with the <see cref="Scripting.Prompt"/> and no line ending follows it.
		/// </summary>
		public static ScriptEvent Prompt
		{
			get { return And(new ScriptEvent(ScriptEventId.WaitForPrompt), Not(Line)); }
		}

		/// <summary>Matches when a line ending (LF) was received.</summary>
		public static ScriptEvent Line { get { return new ScriptEvent(ScriptEventId.Line); } }

		/// <summary>Matches when a character was received.</summary>
		public static ScriptEvent Char { get { return new ScriptEvent(ScriptEventId.Char); } }

		/// <summary>Matches when the operation times out.</summary>
		public static ScriptEvent Timeout { get { return new ScriptEvent(ScriptEventId.Timeout); } }

		/// <summary>Matches when the channel is closed.</summary>
		public static ScriptEvent Closed { get { return new ScriptEvent(ScriptEventId.CloseStream); } }

		/// <summary>Matches when no data arrived for the given time.</summary>
		public static ScriptEvent Delay(int miliseconds)
		{
			return new ScriptEvent(ScriptEventId.Delay, null, null, null, null, miliseconds);
		}

		/// <summary>Matches when the given time has passed since the operation started.</summary>
		public static ScriptEvent Duration(int miliseconds)
		{
			return new ScriptEvent(ScriptEventId.Duration, null, null, null, null, miliseconds);
		}

		/// <summary>Matches when the received text contains the string.</summary>
		public static ScriptEvent FromString(string text)
		{
			if (text == null)
				throw new ArgumentNullException("text");
			return new ScriptEvent(ScriptEventId.WaitForText, null, null, text, null, 0);
		}

		/// <summary>Matches when the received text matches the regular expression.</summary>
		public static ScriptEvent FromRegex(Regex regex)
		{
			if (regex == null)
				throw new ArgumentNullException("regex");
			return new ScriptEvent(ScriptEventId.WaitForRegularExpression, null, null, null, regex, 0);
		}

		/// <summary>
		/// Describes the event for the log, with the prompt and timeout that apply to it.
		/// </summary>
		public string ToString(string prompt, int timeout)
		{
			switch (id)
			{
				case ScriptEventId.And:
				case ScriptEventId.Or:
					return String.Format("{0}({1}, {2})", id, first.ToString(prompt, timeout), second.ToString(prompt, timeout));
				case ScriptEventId.Not:
					return String.Format("Not({0})", first.ToString(prompt, timeout));
				case ScriptEventId.WaitForPrompt:
					return String.Format("Prompt('{0}')", prompt);
				case ScriptEventId.WaitForText:
					return String.Format("FromString('{0}')", text);
				case ScriptEventId.WaitForRegularExpression:
					return String.Format("FromRegex('{0}')", regex);
				case ScriptEventId.Delay:
				case ScriptEventId.Duration:
					return String.Format("{0}({1} ms)", id, miliseconds);
				case ScriptEventId.Timeout:
					return String.Format("Timeout({0} ms)", timeout);
				default:
					return id.ToString();
			}
		}

		/// <summary>
		/// Two events are equal when their kind, parts and parameters are equal; the tag is not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			ScriptEvent other = obj as ScriptEvent;
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;

			return id == other.id && miliseconds == other.miliseconds && text == other.text
				&& Equals(first, other.first) && Equals(second, other.second)
				&& (regex == null ? other.regex == null : other.regex != null && regex.ToString() == other.regex.ToString() && regex.Options == other.regex.Options);
		}

		/// <summary>
		/// Returns a hash code consistent with <see cref="Equals(object)"/>.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = (int)id * 397 ^ miliseconds;
			if (text != null)
				hash = hash * 31 ^ text.GetHashCode();
			if (regex != null)
				hash = hash * 31 ^ regex.ToString().GetHashCode();
			if (first != null)
				hash = hash * 31 ^ first.GetHashCode();
			if (second != null)
				hash = hash * 31 ^ second.GetHashCode();
			return hash;
		}
	}
}
