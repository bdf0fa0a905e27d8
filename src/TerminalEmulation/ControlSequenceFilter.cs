namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Tells terminal control output (control characters and escape sequences) from printable
	/// text, one character at a time.
	/// </summary>
	internal class ControlSequenceFilter
	{
		private enum State
		{
			Text,
			Escape,
			Intermediate,
			Csi,
			String,
			StringEscape
		}

		private readonly TerminalOptions options;
		private State state;

		public ControlSequenceFilter(TerminalOptions options)
		{
			this.options = options;
		}

		/// <summary>
		/// Resets to plain text.
		/// </summary>
		public void QC()
		{
			state = State.Text;
		}

		/// <summary>
		/// Returns true when the character is a control character or part of an escape sequence
		/// (CSI, OSC/DCS strings ended by BEL or ESC \, and ESC with intermediates), false for
		/// printable text.
		/// </summary>
		public bool RC(char c)
		{
			switch (state)
			{
				case State.Escape:
					if (c == '[')
						state = State.Csi;
					else if (c == ']' || c == 'P' || c == '_' || c == '^')
						state = State.String;
					else if (c >= ' ' && c <= '/')
						state = State.Intermediate;
					else
						state = State.Text;
					return true;
				case State.Intermediate:
					if (c < ' ' || c > '/')
						state = State.Text;
					return true;
				case State.Csi:
					if (c >= '@' && c <= '~')
						state = State.Text;
					return true;
				case State.String:
					if (c == '\a')
						state = State.Text;
					else if (c == '\x1b')
						state = State.StringEscape;
					return true;
				case State.StringEscape:
					state = c == '\\' ? State.Text : State.String;
					return true;
			}
			if (c == '\x1b')
			{
				state = State.Escape;
				return true;
			}
			return c < ' ' || c == '\x7f';
		}
	}
}
