using System;
using System.Text;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Implements a terminal with buffering support.
	/// </summary>
	class BufferedTerminal : IScreenOperations, IScreenOwner
	{
		readonly IScreenModel terminal;
		readonly IScreenOwner previous;
		readonly object syncRoot;
		StringBuilder buffer;
		int cursorX;
		bool pendingReturn;

		bool cacheFlushRequested;
		object cacheLock;

		/// <summary>
		/// Creates a new buffered content.
		/// </summary>
		/// <param name="terminal">Terminal to buffer the output for.</param>
		public BufferedTerminal(IScreenModel terminal)
		{
			this.terminal = terminal;
			// Sharing the wrapped terminal's lock object keeps buffered writes and direct terminal
			// access mutually exclusive.
			syncRoot = this.terminal.PI;
			previous = this.terminal.QI;
			// This instance inserts itself into the terminal's callback chain and forwards
			// selected calls to the previous handler.
			this.terminal.QI = this;

			buffer = new StringBuilder();
			// cursorX tracks the column including characters still held in the buffer.
			cursorX = this.terminal.MG;
			pendingReturn = false;

			this.terminal.FD += OnTerminalVerticalResize;
			this.terminal.GD += OnTerminalWidthChanged;

			cacheLock = new object();
		}

		/// <summary>
		/// Color for subsequently printed characters.
		/// </summary>
		int IScreenOperations.CG
		{
			get { return terminal.CG; }
			set
			{
				lock (syncRoot)
				{
					// Buffered text is written before the attribute change so it keeps the
					// attributes it was typed with.
					FlushNoEvent();
					terminal.CG = value;
				}
			}
		}

		/// <summary>
		/// Color for subsequently printed characters.
		/// </summary>
		int IScreenOperations.DG
		{
			get { return terminal.DG; }
			set
			{
				lock (syncRoot)
				{
					FlushNoEvent();
					terminal.DG = value;
				}
			}
		}

		/// <summary>
		/// Underline style of subsequent characters.
		/// </summary>
		ConsoleUnderline IScreenOperations.EG
		{
			get { return terminal.EG; }
			set
			{
				lock (syncRoot)
				{
					FlushNoEvent();
					terminal.EG = value;
				}
			}
		}

		/// <summary>
		/// Format style of subsequent characters.
		/// </summary>
		TextIntensity IScreenOperations.FG
		{
			get { return terminal.FG; }
			set
			{
				lock (syncRoot)
				{
					FlushNoEvent();
					terminal.FG = value;
				}
			}
		}

		ScreenBufferMode IScreenOperations.BG
		{
			get { return terminal.BG; }
		}

		/// <summary>
		/// Used to synchronize terminal output.
		/// </summary>
		public TextBlink GG
		{
			get
			{
				return terminal.GG;
			}
			set
			{
				lock (syncRoot)
				{
					FlushNoEvent();
					terminal.GG = value;
				}
			}
		}

		bool IScreenOperations.HG
		{
			get { return terminal.HG; }
			set
			{
				lock (syncRoot)
				{
					FlushNoEvent();
					terminal.HG = value;
				}
			}
		}

		public bool IG
		{
			get { return terminal.IG; }
			set { terminal.IG = value; }
		}

		/// <summary>
		/// Width of the terminal.
		/// </summary>
		public int KG
		{
			get { return terminal.KG; }
		}

		public int LG
		{
			get { return terminal.LG; }
		}

		/// <summary>
		/// Cursor position including the buffered characters.
		/// </summary>
		int IScreenOperations.MG
		{
			get
			{
				lock (syncRoot)
				{
					// A pending carriage return is applied first, so the reported column reflects
					// the terminal's real position.
					if (pendingReturn)
					{
						FlushNoEvent();
						OnCursorChanged();
					}
					return cursorX;
				}
			}
		}

		/// <summary>
		/// Cursor position limited to the terminal width.
		/// </summary>
		public int NG
		{
			get
			{
				lock (syncRoot)
				{
					if (pendingReturn)
					{
						FlushNoEvent();
						OnCursorChanged();
					}
					// Clamps to the last column, e.g. width 80 and cursorX 80 gives 79.
					return cursorX < terminal.KG ? cursorX : terminal.KG - 1;
				}
			}
		}

		/// <summary>
		/// Cursor position.
		/// </summary>
		public int OG
		{
			get
			{
				lock (syncRoot)
				{
					if (pendingReturn)
					{
						FlushNoEvent();
						OnCursorChanged();
					}
					return terminal.OG;
				}
			}
		}

		int IScreenOperations.PG
		{
			get { return terminal.PG; }
		}

		int IScreenOperations.QG
		{
			get { return terminal.QG; }
		}

		void OnTerminalVerticalResize(object sender, EventArgs e)
		{
			FlushNoEvent();
			OnChanging();
		}

		void OnTerminalWidthChanged(object sender, EventArgs e)
		{
			// After a width change the buffered column is reset from the terminal rather than
			// recomputed.
			cursorX = terminal.MG;
			OnCursorChanged();
			OnChanged();
			OnWidthChanged();
		}

		public virtual void TG(char ch)
		{
			lock (syncRoot)
			{
				OnChanging();

				buffer.Append(ch);

				// change of the cursor position due to the inserted char
				// means that the changes in buffered space can be terminal
				// dependent and thus we need to flush before
				if (IsAffectingCursorX(ch))
				{
					// A carriage return is deferred; the flush happens on the next character or
					// cursor query.
					if (ch == '\r')
						pendingReturn = true;
					else
					{
						FlushNoEvent();
						OnCursorChanged();
					}
				}
				else if (pendingReturn)
				{
					FlushNoEvent();
					OnCursorChanged();
				}
				else
				{
					OnBufferedChar(ch);

					cursorX++;
					// Reaching the terminal width flushes so the terminal handles wrapping itself.
					if (cursorX >= terminal.KG)
					{
						FlushNoEvent();
						OnCursorChanged();
					}
				}

				OnChanged();

				// These characters also raise cursor or linefeed notifications after OnChanged,
				// once the buffer has been flushed.
				switch (ch)
				{
					case '\b': //backspace
					case '\u007F': //delete
						OnCursorChanged();
						break;
					case '\n': //linefeed
						OnLinefeed();
						OnCursorChanged();
						break;
				}
			}
		}

		public void UI()
		{
			terminal.UI();
		}

		public void VI()
		{
			terminal.VI();
		}

		public void WI()
		{
			terminal.WI();
		}

		public void XI()
		{
			terminal.XI();
		}

		public void YI()
		{
			terminal.YI();
		}

		public void ZI()
		{
			terminal.ZI();
		}

		public void SG(int x, int y)
		{
			lock (syncRoot)
			{
				FlushNoEvent();
				OnChanging();
				terminal.SG(x, y);
				// The column is reread from the terminal because the buffer is empty after the
				// flush.
				cursorX = terminal.MG;
				OnCursorChanged();
				OnChanged();
			}
		}

		public void UG(int left, int top, int width, int height)
		{
			lock (syncRoot)
			{
				FlushNoEvent();
				OnChanging();
				terminal.UG(left, top, width, height);
				OnCursorChanged();
				OnChanged();
			}
		}

		public void VG(int left, int top, int width, int height, int paintFrom, int paintTo)
		{
			lock (syncRoot)
			{
				FlushNoEvent();
				OnChanging();
				terminal.VG(left, top, width, height, paintFrom, paintTo);
				OnCursorChanged();
				OnChanged();
			}
		}

		public void WG(ScreenEraseMode mode)
		{
			lock (syncRoot)
			{
				FlushNoEvent();
				OnChanging();
				terminal.WG(mode);
				OnCursorChanged();
				OnChanged();
			}
		}

		public void XG(ScreenBufferMode attributes, bool overwrite)
		{
			lock (syncRoot)
			{
				FlushNoEvent();
				OnChanging();
				terminal.XG(attributes, overwrite);
				cursorX = terminal.MG;
				OnCursorChanged();
				OnChanged();
			}
		}

		public void ZG(LWB position)
		{
			lock (syncRoot)
			{
				FlushNoEvent();
				OnChanging();
				terminal.ZG(position);
				OnChanged();
			}
		}

		/// <summary>
		/// Sets internal value of the vertical buffer position.
		/// </summary>
		void IScreenOperations.RG(int y, int virtualY)
		{
			terminal.RG(y, virtualY);
		}

		public void Flush()
		{
			FlushNoEvent();
			EnsureCacheFlushed();
		}

		void FlushNoEvent()
		{
			lock (syncRoot)
			{
				if (buffer.Length > 0)
				{
					terminal.TG(buffer.ToString());
					// Setting Length to zero empties the builder while keeping its capacity.
					buffer.Length = 0;
					cursorX = terminal.MG;
				}
				// A pending return is cleared even when the buffer was empty.
				pendingReturn = false;
			}
		}

		/// <summary>
		/// Called when the cursor position may have changed.
		/// </summary>
		protected virtual void OnCursorChanged()
		{
		}

		/// <summary>
		/// Called when a non-control character is buffered.
		/// </summary>
		protected virtual void OnBufferedChar(char ch)
		{
		}

		/// <summary>
		/// Called when a linefeed is written.
		/// </summary>
		protected virtual void OnLinefeed()
		{
		}

		/// <summary>
		/// Called before the terminal content is changed.
		/// </summary>
		protected virtual void OnChanging()
		{
		}

		/// <summary>
		/// Called after the terminal content is changed.
		/// </summary>
		protected virtual void OnChanged()
		{
		}

		/// <summary>
		/// Called after the terminal width is changed.
		/// </summary>
		protected virtual void OnWidthChanged()
		{
		}

		/// <summary>
		/// Determines whether the char changes the cursor position in a terminal dependent way.
		/// </summary>
		static bool IsAffectingCursorX(char ch)
		{
			switch (ch)
			{
				case '\a': // bell
				case '\b': // backspace
				case '\t': // tab
				case '\n': // linefeed
				case '\r': // carriage return
				case '\u007F': //delete
					return true;
			}

			return false;
		}

		public void EnsureCacheFlushed()
		{
			// Unlocked fast path; the flag is rechecked and cleared under cacheLock so each
			// request triggers only one forward.
			if (!cacheFlushRequested)
				return;
			bool requested;
			lock (cacheLock)
			{
				requested = cacheFlushRequested;
				cacheFlushRequested = false;
			}
			if (requested)
				previous.BH();
		}

		void IScreenOwner.BH()
		{
			lock (cacheLock)
			{
				// Requests are only recorded here; they are forwarded on the next Flush or
				// EnsureCacheFlushed call.
				cacheFlushRequested = true;
			}
		}

		public void LetBitmapCache()
		{
			previous.AH();
		}

		void IScreenOwner.AH()
		{
		}

		void IScreenOwner.EH(ref int x, ref int y)
		{
			previous.EH(ref x, ref y);
		}

		void IScreenOperations.YG(ActionRequestEventArgs e)
		{
			previous.CH(e);
		}

		void IScreenOwner.CH(ActionRequestEventArgs e)
		{
		}

		MouseTrackingMode IScreenOperations.JG
		{
			get
			{
				return terminal.JG;
			}
			set
			{
				// Setting the same value is ignored so the previous handler is notified only on
				// real changes.
				if (terminal.JG == value)
					return;
				terminal.JG = value;
				previous.DH();
			}
		}

		void IScreenOwner.DH()
		{
		}
	}
}
