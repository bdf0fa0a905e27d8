using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Rebex.TerminalEmulation;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Represents responsible entity for script.
	/// </summary>
	internal class ScriptWalker
	{
		/// <summary>
		/// Delays and the times at which they are due next.
		/// </summary>
		private Dictionary<int, int> delayValues;
		/// <summary>
		/// Cached list of delays.
		/// </summary>
		private int[] delays;
		/// <summary>
		/// Sorted list of timeouts.
		/// </summary>
		private List<int> timeoutValues;
		/// <summary>
		/// Result of the last step.
		/// </summary>
		private ScriptMatch matchResult;
		/// <summary>
		/// First step.
		/// </summary>
		private ScriptStep evNode;
		/// <summary>
		/// Prompt detector.
		/// </summary>
		private Regex prompt;
		/// <summary>
		/// Terminal console.
		/// </summary>
		private TerminalConsole console;
		/// <summary>
		/// Local time.
		/// </summary>
		private int elapsedDelay;
		/// <summary>
		/// Time of script action start.
		/// </summary>
		private int processStartedAt;

		/// <summary>
		/// Initializes new instance of the <see cref="ScriptWalker"/> class.
		/// </summary>
		/// <param name="events">Script to walk through.</param>
		/// <param name="prompt">Prompt detector.</param>
		/// <param name="console">Terminal console.</param>
		public ScriptWalker(ScriptEvent events, Regex prompt, TerminalConsole console)
		{
			// Prompt and Console are assigned before validation because CheckParameter reads both,
			// for the prompt check and the screen bounds checks.
			this.Prompt = prompt;
			this.Console = console;
			// Validation walks the raw event tree before it is wrapped, so a bad parameter throws
			// before any step or timer state is built.
			CheckParameter(events);
			this.Events = new ScriptStep(events, this);
			this.Match = new ScriptMatch();
			delayValues = new Dictionary<int, int>();
			timeoutValues = new List<int>();
			// Both tables are filled from the wrapped step tree; timeouts are sorted afterwards
			// because GetSpareTimeout scans them in ascending order and returns the first one
			// still ahead.
			PrepareDelays(this.Events);
			PrepareTimeouts(this.Events);
			timeoutValues.Sort();
		}
		/// <summary>
		/// Determines whether this walker's last <see cref="Step()"/> match got a <see cref="ScriptMatch.Success"/> result.
		/// </summary>
		/// <returns>true of success match, false otherwise.</returns>
		public bool IsMatched
		{
			get { return this.Match.Success; }
		}
		/// <summary>
		/// Gets result of the last <see cref="Step()"/> match method.
		/// </summary>
		/// <value>The result.</value>
		public ScriptMatch Match
		{
			get { return matchResult; }
			private set { matchResult = value; }
		}
		/// <summary>
		/// Gets first step.
		/// </summary>
		/// <value>First step.</value>
		public ScriptStep Events
		{
			get { return this.evNode; }
			private set { this.evNode = value; }
		}
		/// <summary>
		/// Gets prompt detector.
		/// </summary>
		/// <value>Prompt detector.</value>
		public Regex Prompt
		{
			get { return this.prompt; }
			private set { this.prompt = value; }
		}
		/// <summary>
		/// Gets terminal console.
		/// </summary>
		/// <value>The console.</value>
		public TerminalConsole Console
		{
			get { return this.console; }
			private set { this.console = value; }
		}
		/// <summary>
		/// Gets local time.
		/// </summary>
		/// <value>Local time.</value>
		public int ElapsedDelay
		{
			get { return this.elapsedDelay; }
			set { this.elapsedDelay = value; }
		}
		/// <summary>
		/// Gets time of script action start.
		/// </summary>
		/// <value>Time of script action start.</value>
		public int ProcessStartedAt
		{
			get { return this.processStartedAt; }
			set { this.processStartedAt = value; }
		}
		/// <summary>
		/// Prepares information about timeouts.
		/// </summary>
		/// <param name="evNode">Script step.</param>
		private void PrepareTimeouts(ScriptStep evNode)
		{
			switch (evNode.Id)
			{
				case ScriptEventId.And:
				case ScriptEventId.Or:
					{
						PrepareTimeouts(evNode.Target);
						PrepareTimeouts(evNode.ElseTarget);
					}
					break;

				case ScriptEventId.Not:
					{
						PrepareTimeouts(evNode.Target);
					}
					break;

				case ScriptEventId.Duration:
					{
						// Equal durations are kept only once, so the sorted list has no
						// duplicates.
						if (!timeoutValues.Contains(evNode.Data.Miliseconds))
							timeoutValues.Add(evNode.Data.Miliseconds);
					}
					break;
			}
		}
		/// <summary>
		/// Prepares information about delays.
		/// </summary>
		/// <param name="evNode">Script step.</param>
		private void PrepareDelays(ScriptStep evNode)
		{
			switch (evNode.Id)
			{
				case ScriptEventId.And:
				case ScriptEventId.Or:
					{
						PrepareDelays(evNode.Target);
						PrepareDelays(evNode.ElseTarget);
					}
					break;

				case ScriptEventId.Not:
					{
						PrepareDelays(evNode.Target);
					}
					break;

				case ScriptEventId.Delay:
					{
						// Each distinct delay period becomes a key whose value is its next due
						// time, starting at one period; for a 300 ms delay the first due time is
						// 300.
						if (!delayValues.ContainsKey(evNode.Data.Miliseconds))
							delayValues.Add(evNode.Data.Miliseconds, evNode.Data.Miliseconds);
					}
					break;
			}
		}

		/// <summary>
		/// Determines a closes timeout in list of timeouts.
		/// </summary>
		/// <param name="miliseconds">Seconds to determine.</param>
		/// <returns>Remaining time to the closest timeout in miliseconds.</returns>
		public int GetSpareTimeout(int miliseconds)
		{
			int i = 0;
			while (i < this.timeoutValues.Count)
			{
				// The list is ascending, so the first timeout above the elapsed time is the
				// nearest one; at 120 ms with timeouts 100 and 500 the result is 380.
				if (miliseconds < this.timeoutValues[i])
					return this.timeoutValues[i] - miliseconds;
				i++;
			}
			// With no timeouts the wait is unbounded. When every timeout has passed, the wait is
			// capped at 50 ms or the smallest timeout, whichever is less.
			return this.timeoutValues.Count == 0 ? int.MaxValue : Math.Min(50, this.timeoutValues[0]);
		}
		/// <summary>
		/// Gets the closest delay.
		/// </summary>
		/// <param name="miliseconds">Miliseconds.</param>
		/// <returns>Remaining time to the closest delay in miliseconds.</returns>
		public int GetClosestDelay(int miliseconds)
		{
			var i = int.MaxValue;
			// The key array is built once on first use, so delays found after that first call
			// would not be included.
			if (this.delays == null)
			{
				this.delays = new int[this.delayValues.Keys.Count];
				this.delayValues.Keys.CopyTo(this.delays, 0);
			}
			foreach (var delay in this.delays)
			{
				// Each delay's due time is first moved past the elapsed time, then the earliest
				// due time across all delays is chosen.
				DecreaseElapsedTime(delay, miliseconds);
				if (this.delayValues[delay] < i)
					i = this.delayValues[delay];
			}
			// With no delays, i stays int.MaxValue and the result is int.MaxValue minus the
			// elapsed time.
			return i - miliseconds;
		}

		private void DecreaseElapsedTime(int delayValue, int elapsedTime)
		{
			// An elapsed time of zero means a restart, so each due time goes back to one period.
			if (elapsedTime == 0)
			{
				this.delayValues[delayValue] = delayValue;
				return;
			}
			// The due time advances in whole periods until it is strictly later than the elapsed
			// time; a 300 ms delay at 650 ms moves from 300 to 600 to 900.
			while (this.delayValues[delayValue] <= elapsedTime)
			{
				this.delayValues[delayValue] = this.delayValues[delayValue] + delayValue;
			}
		}

		/// <summary>
		/// Performs a step of the script.
		/// </summary>
		/// <returns>true if was moved to valid target, false if last target.</returns>
		public bool Step()
		{
			var success = Events.Step();
			this.Match.Success = success;
			// A failed step also clears the prompt and line flags and the stored match data, so
			// nothing from an earlier match carries over.
			if (!success)
			{
				this.Match.IsPrompt = false;
				this.Match.IsLine = false;
				this.Match.Clear();
			}
			return success;
		}
		/// <summary>
		/// Performs a step of the script.
		/// </summary>
		/// <param name="kind">Which events can be evaluated.</param>
		/// <returns>true if was moved to valid target, false if last target.</returns>
		public bool Step(ScriptEventId kind)
		{
			// If the tree cannot take an event of this kind, the walker returns false without
			// running a step or changing Match.
			if (Events.Step(kind) == false)
				return false;
			var success = this.Step();
			// Only the timeout and close-stream kinds record their outcome in an extra flag on
			// Match.
			switch (kind)
			{
				case ScriptEventId.Timeout:
					this.Match.IsTimeout = success;
					break;

				case ScriptEventId.CloseStream:
					this.Match.IsClosed = success;
					break;
			}
			return success;
		}

		/// <summary>
		/// Checks the whole script to ensure validity of parameters in every event.
		/// </summary>
		internal void CheckParameter()
		{
			CheckParameter(Events.Data);
		}
		
		#region Private Methods

		/// <summary>
		/// Checks the whole script to ensure validity of parameters in every event.
		/// </summary>
		/// <param name="evNode">Script to check.</param>
		private void CheckParameter(ScriptEvent evNode)
		{
			switch (evNode.Id)
			{
				case ScriptEventId.And:
				case ScriptEventId.Or:
					CheckParameter(evNode.First);
					CheckParameter(evNode.Second);
					break;

				case ScriptEventId.Not:
					CheckParameter(evNode.First);
					break;
				case ScriptEventId.WaitForPrompt:
					if (Prompt == null)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Cannot perform operation, please specify the Prompt property first.");
					break;
				case ScriptEventId.WaitForText:
					// Coordinates are zero based and must fall inside the current console size.
					if (evNode.Position.Y >= Console.LG || evNode.Position.X >= Console.KG ||
						evNode.Position.Y < 0 || evNode.Position.X < 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Position of the text is outside of bounds of terminal screen.");
					if (evNode.Text == null || evNode.Text.Length == 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Text must not be null or empty.");
					break;
				case ScriptEventId.WaitForRegion:
					if (evNode.Position.Y >= Console.LG || evNode.Position.X >= Console.KG ||
						evNode.Position.Y < 0 || evNode.Position.X < 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Position of the text is outside of bounds of terminal screen.");
					// The region may reach the right or bottom edge exactly, but not go past it.
					if (evNode.Position.X + evNode.RegionSize.Width > Console.KG)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Region exceeds the console width.");
					if (evNode.Position.Y + evNode.RegionSize.Height > Console.LG)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Region exceeds the console height.");
					if (evNode.Text == null || evNode.Text.Length == 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Text must not be null or empty.");
					break;
				case ScriptEventId.CheckPosition:
					if (evNode.Position.Y >= Console.LG || evNode.Position.X >= Console.KG
						|| evNode.Position.Y < 0 || evNode.Position.X < 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError,
							"Position of the cursor is outside of bounds of terminal screen.");
					break;
				case ScriptEventId.CheckBox:
					if (evNode.Position.Y >= Console.LG || evNode.Position.X >= Console.KG
						|| evNode.Position.Y < 0 || evNode.Position.X < 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError,
							"Position of the cursor is outside of bounds of terminal screen.");
					if (evNode.Position.X + evNode.RegionSize.Width > Console.KG)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Region exceeds the console width.");
					if (evNode.Position.Y + evNode.RegionSize.Height > Console.LG)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Region exceeds the console height.");
					break;
				case ScriptEventId.Delay:
					if (evNode.Miliseconds <= 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Delay must be greater than 0 miliseconds.");
					break;
				case ScriptEventId.Duration:
					if (evNode.Miliseconds <= 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Duration time must be greater than 0 miliseconds.");
					break;
				case ScriptEventId.SendText:
				case ScriptEventId.SendLine:
				case ScriptEventId.WriteLine:
					if (evNode.Text == null || evNode.Text.Length == 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Text must not be null or empty.");
					break;
				
				case ScriptEventId.WaitForRegularExpression:
					// Only an empty pattern text is rejected here; a non-empty pattern can still
					// match an empty string.
					if (evNode.Regex == null || evNode.Regex.ToString().Length == 0)
						throw new TerminalException(TerminalExceptionStatus.UnclassifiableError, "Regex must not be null or match empty string.");
					break;

				// Following events don't need any checking:
				case ScriptEventId.Timeout:
				case ScriptEventId.WaitForServiceValue:
				case ScriptEventId.Timer:
				case ScriptEventId.CloseStream:
				case ScriptEventId.UnsetService:
				case ScriptEventId.Line:
				case ScriptEventId.Char:
					break;

				// Any event kind without a case here throws, so every new kind needs its own rule.
				default:
					throw new NotImplementedException(String.Format("Forgotten implementation of validate for '{0}' ScriptEvent.", evNode.Id));
			}
		}
		#endregion
	}
}
