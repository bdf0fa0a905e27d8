using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// One node of a script being walked: tells whether its <see cref="ScriptEvent"/> holds for the text the
	/// console received, and records the events that hold in the walker's <see cref="ScriptMatch"/>.
	/// </summary>
	internal class ScriptStep
	{
		private readonly ScriptEvent data;
		private readonly ScriptWalker walker;
		private readonly ScriptStep target;
		private readonly ScriptStep elseTarget;
		/// <summary>
		/// Screen position of each character printed during the walk, shared by the whole tree.
		/// </summary>
		private readonly List<Point> positions;
		/// <summary>
		/// The prompt anchored at the end of the text, built on first use.
		/// </summary>
		private Regex promptAtEnd;
		/// <summary>
		/// Set by <see cref="Step(ScriptEventId)"/> for timeout and close events.
		/// </summary>
		private bool fired;

		/// <summary>
		/// Builds the steps for the event and its parts.
		/// </summary>
		public ScriptStep(ScriptEvent data, ScriptWalker walker)
			: this(data, walker, new List<Point>())
		{
		}

		private ScriptStep(ScriptEvent data, ScriptWalker walker, List<Point> positions)
		{
			this.data = data;
			this.walker = walker;
			this.positions = positions;
			if (data.First != null)
				target = new ScriptStep(data.First, walker, positions);
			if (data.Second != null)
				elseTarget = new ScriptStep(data.Second, walker, positions);
		}

		public ScriptEventId Id { get { return data.Id; } }
		public ScriptStep Target { get { return target; } }
		public ScriptStep ElseTarget { get { return elseTarget; } }
		public ScriptEvent Data { get { return data; } }

		/// <summary>
		/// Called for each printed character with the cursor row and column it is printed at. A character ends
		/// the quiet time that delay events wait for.
		/// </summary>
		public void CB(char ch, int row, int column)
		{
			positions.Add(new Point(column, row));
			walker.ElapsedDelay = 0;
		}

		/// <summary>
		/// Called when the screen is resized: the script's screen positions must still be inside it.
		/// </summary>
		public void AB(Size size)
		{
			walker.CheckParameter();
		}

		/// <summary>
		/// Marks the events of the given kind (timeout or close) as happened.
		/// </summary>
		/// <returns>true if the script has an event of that kind.</returns>
		public bool Step(ScriptEventId kind)
		{
			bool found = data.Id == kind;
			if (found)
				fired = true;
			if (target != null && target.Step(kind))
				found = true;
			if (elseTarget != null && elseTarget.Step(kind))
				found = true;
			return found;
		}

		/// <summary>
		/// Evaluates the script against the text received since the console's counters were reset.
		/// </summary>
		/// <returns>true if the script is matched.</returns>
		public bool Step()
		{
			return Evaluate(walker.Console.ScreenLog);
		}

		private bool Evaluate(string text)
		{
			bool success;
			int index = -1;
			Match match = null;

			switch (data.Id)
			{
				case ScriptEventId.And:
					{
						// Both parts are evaluated so each one records its own match.
						bool first = target.Evaluate(text);
						bool second = elseTarget.Evaluate(text);
						success = first && second;
					}
					break;

				case ScriptEventId.Or:
					{
						bool first = target.Evaluate(text);
						bool second = elseTarget.Evaluate(text);
						success = first || second;
					}
					break;

				case ScriptEventId.Not:
					success = !target.Evaluate(text);
					if (success)
						walker.Match.Remove(data.First);
					break;

				case ScriptEventId.Char:
					success = text.Length > 0;
					index = 0;
					break;

				case ScriptEventId.Line:
					success = text.Length > 0 && text[text.Length - 1] == '\n';
					index = text.Length - 1;
					if (success)
						walker.Match.IsLine = true;
					break;

				case ScriptEventId.WaitForText:
					index = text.IndexOf(data.Text, StringComparison.Ordinal);
					success = index >= 0;
					break;

				case ScriptEventId.WaitForRegularExpression:
					match = data.Regex.Match(text);
					success = match.Success;
					index = match.Index;
					break;

				case ScriptEventId.WaitForPrompt:
					{
						// The prompt is the end of the last line, with nothing received after it.
						if (promptAtEnd == null)
							promptAtEnd = new Regex("(?:" + walker.Prompt + @")\z", walker.Prompt.Options);
						int lineStart = text.LastIndexOf('\n') + 1;
						match = promptAtEnd.Match(text, lineStart);
						success = match.Success;
						index = match.Index;
						if (success)
							walker.Match.IsPrompt = true;
					}
					break;

				case ScriptEventId.Delay:
					success = walker.ElapsedDelay >= data.Miliseconds;
					break;

				case ScriptEventId.Duration:
					success = Environment.TickCount - walker.ProcessStartedAt >= data.Miliseconds;
					break;

				case ScriptEventId.Timeout:
				case ScriptEventId.CloseStream:
					success = fired;
					break;

				default:
					// No ScriptEvent factory makes the other kinds.
					success = false;
					break;
			}

			if (success)
				walker.Match.Insert(data, GetPosition(text, index), match);
			return success;
		}

		/// <summary>
		/// Gets the screen position of a character of the text; the positions recorded during the walk belong to
		/// its end.
		/// </summary>
		private Point GetPosition(string text, int index)
		{
			int recorded = index - (text.Length - positions.Count);
			if (index < 0 || recorded < 0 || recorded >= positions.Count)
				return Point.Empty;
			return positions[recorded];
		}
	}
}
