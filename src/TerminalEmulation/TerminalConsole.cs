using System.Text;
using System.Threading;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Represents responsible entity for terminal screen.
	/// </summary>
	internal class TerminalConsole : BufferedTerminal, IWatchableConsole
	{
		/// <summary>
		/// Was visual content of terminal changed.
		/// </summary>
		private bool contentChanged;
		/// <summary>
		/// Top row at last flush into terminal.
		/// </summary>
		private int rowTop;
		/// <summary>
		/// Cursor position at last flush into terminal.
		/// </summary>
		private int lastCursorColumn;
		/// <summary>
		/// Log of characters received since the last update.
		/// </summary>
		private readonly StringBuilder screenLog = new StringBuilder();
		/// <summary>
		/// Content of the current row.
		/// </summary>
		private readonly StringBuilder screenshot = new StringBuilder();
		/// <summary>
		/// Terminal instance.
		/// </summary>
		private readonly IScreenModel terminal;
		/// <summary>
		/// Global terminal lock.
		/// </summary>
		private readonly object syncRoot;

		/// <summary>
		/// Initializes new instance of the <see cref="TerminalConsole"/> class.
		/// </summary>
		/// <param name="terminal">Terminal object.</param>
		public TerminalConsole(IScreenModel terminal)
			: base(terminal)
		{
			this.terminal = terminal;
			// Every read and write of the logs is made under the terminal's own SyncRoot, so this
			// console and the terminal share one lock.
			this.syncRoot = this.terminal.PI;
			// Loading the current row before the first print lets OnBufferedChar overwrite
			// single cells by column.
			this.OnCursorChanged();
			this.Update();
		}

		/// <summary>
		/// Gets the content of the current row.
		/// </summary>
		public string Screenshot
		{
			get { return this.screenshot.ToString(); }
		}

		/// <summary>
		/// Gets the characters received since the last update.
		/// </summary>
		public string ScreenLog
		{
			get { return this.screenLog.ToString(); }
		}

		/// <summary>
		/// Determines whether terminal content is being changed.
		/// </summary>
		/// <returns><b>true</b> if terminal content is being changed, otherwise <b>false</b>.</returns>
		public bool WasContentChanged
		{
			get { return contentChanged; }
		}

		/// <summary>
		/// Appends a character to the log. This method runs concurrently with data stream reading method, so it is synchronized.
		/// </summary>
		/// <param name="ch">Character to append.</param>
		public override void TG(char ch)
		{
			bool ref_lock = false;
			try
			{
				// Using the ref overload of Monitor.Enter means the finally block exits only when
				// the lock was really taken.
				System.Threading.Monitor.Enter((object)(this.syncRoot), ref ref_lock);

				// The flag is true only while the base class processes the character, and it is
				// reset before the lock is released.
				this.contentChanged = true;
				this.screenLog.Append(ch);
				base.TG(ch);
				this.contentChanged = false;
			}
			finally
			{
				if (ref_lock)
				{
					System.Threading.Monitor.Exit((object)(this.syncRoot));
				}
			}
		}
		/// <summary>
		/// Clears the log of received characters.
		/// </summary>
		public void Update()
		{
			this.OnLinefeed();
		}
		/// <summary>
		/// Prepares for new print by storing the referential values.
		/// </summary>
		protected override void OnChanging()
		{
			this.UpdateReferentialValues();
		}
		/// <summary>
		/// Clears all data related to the last operation.
		/// </summary>
		protected override void OnLinefeed()
		{
			// This empties the received-text log only; the current-row copy is left as it is.
			this.screenLog.Length = 0;
		}
		/// <summary>
		/// Reloads the screenshot from the terminal.
		/// </summary>
		protected override void OnCursorChanged()
		{
			this.screenshot.Length = 0;
			this.terminal.TI(OG, 0, KG, this.screenshot);
		}
		/// <summary>
		/// Updates the change on the current position while printing.
		/// </summary>
		/// <param name="ch">Printed character.</param>
		protected override void OnBufferedChar(char ch)
		{
			// The indexer needs NG to be less than the row length loaded by OnCursorChanged;
			// otherwise it throws.
			this.screenshot[NG] = ch;
		}
		/// <summary>
		/// Gets referential values.
		/// </summary>
		private void UpdateReferentialValues()
		{
			rowTop = this.terminal.OG;
			lastCursorColumn = this.terminal.MG;
		}
		/// <summary>
		/// Gets a fragment from the console buffer.
		/// </summary>
		/// <param name="rowTop">Row of the fragment.</param>
		/// <param name="columnIndex">Column at which the fragment starts.</param>
		/// <param name="columnWidth">Width of returned fragment.</param>
		/// <returns>The fragment.</returns>
		public string GetFragment(int rowTop, int columnIndex, int columnWidth)
		{
			bool ref_lock = false;
			string result;
			try
			{
				System.Threading.Monitor.Enter((object)(this.syncRoot), ref ref_lock);

				// The cached current row gives the data without a terminal read; other rows are
				// read from the terminal buffer.
				if (OG == rowTop)
				{
					// StringBuilder.ToString throws if columnIndex plus columnWidth goes past the
					// cached row.
					result = this.screenshot.ToString(columnIndex, columnWidth);
				}
				else
				{
					StringBuilder sb = new StringBuilder();
					this.terminal.TI(rowTop, columnIndex, columnWidth, sb);
					result = sb.ToString();
				}
			}
			finally
			{
				if (ref_lock)
				{
					System.Threading.Monitor.Exit((object)(this.syncRoot));
				}
			}
			return result;
		}

		/// <summary>
		/// Locks the terminal console.
		/// </summary>
		public void LockConsole()
		{
			this.terminal.WI();
		}

		/// <summary>
		/// Unlocks the terminal console.
		/// </summary>
		public void UnlockConsole()
		{
			this.terminal.XI();
		}
	}
}
