namespace Rebex.TerminalEmulation
{
	using System;
	using System.Globalization;
	using System.Text;

	/// <summary>
	/// Runs commands one at a time over a shell channel. Over a channel that runs one remote
	/// command, ReadAll returns all its output until the channel closes; over a shell, SendCommand
	/// sends a command line and ReadAll returns its output up to the next prompt.
	/// </summary>
	public class Shell
	{
		private const int QuietTime = 500;

		private readonly ShellChannel channel;
		private readonly byte[] buffer = new byte[8192];
		private Encoding encoding = Encoding.UTF8;
		private Decoder decoder;
		private int timeout = 60000;
		private bool awaitingPrompt;
		private PromptMatcher prompt;
		private string endMarker;
		private string lastCommand;

		protected Shell(ShellChannel channel)
		{
			if (channel == null)
				throw new ArgumentNullException("channel");
			this.channel = channel;
			this.awaitingPrompt = (channel.Options & ShellChannelOptions.AwaitingPrompt) != 0;
			this.decoder = this.encoding.GetDecoder();
		}

		public Encoding Encoding
		{
			get { return this.encoding; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				this.encoding = value;
				this.decoder = value.GetDecoder();
			}
		}

		/// <summary>
		/// How long ReadAll waits for more output, in milliseconds; 0 or less waits forever.
		/// </summary>
		public int Timeout
		{
			get { return this.timeout; }
			set { this.timeout = value; }
		}

		/// <summary>
		/// Sends one command line; a well-known shell is also asked to print the end marker after it.
		/// </summary>
		public void SendCommand(string command)
		{
			if (command == null)
				throw new ArgumentNullException("command");
			if ((this.channel.Options & ShellChannelOptions.RemoteExecute) != 0)
				throw new InvalidOperationException("The remote command takes no further commands.");
			if (this.awaitingPrompt)
				WaitForPrompt();

			string line = command + "\n";
			if (this.endMarker != null)
				line += "echo " + this.endMarker + "\n";
			Send(line);
			this.lastCommand = command;
		}

		/// <summary>
		/// Reads the output: of a remote command, until the channel closes; of a shell command,
		/// until the prompt (without the prompt and the echoed command).
		/// </summary>
		public string ReadAll()
		{
			if ((this.channel.Options & ShellChannelOptions.RemoteExecute) != 0)
			{
				StringBuilder all = new StringBuilder();
				while (Read(all, this.timeout, true))
				{
				}
				return all.ToString();
			}

			if (this.awaitingPrompt)
				WaitForPrompt();

			StringBuilder output = new StringBuilder();
			while (!this.prompt.IsMatch(output.ToString()))
			{
				if (!Read(output, this.timeout, true))
					break;
			}
			return Trim(output.ToString());
		}

		/// <summary>
		/// Sets up a shell started without a terminal: such a shell prints no prompt, so an echoed
		/// end marker stands for one. Throws when the shell does not answer.
		/// </summary>
		protected void DetectKnownShell()
		{
			this.endMarker = "__end_" + Guid.NewGuid().ToString("N").Substring(0, 12) + "__";
			this.prompt = PromptMatcher.Create(null, new string[] { this.endMarker });
			Send("echo " + this.endMarker + "\n");

			StringBuilder output = new StringBuilder();
			while (!this.prompt.IsMatch(output.ToString()))
			{
				if (!Read(output, this.timeout, true))
					throw new TerminalException(TerminalExceptionStatus.OperationFailure, "The remote shell is not a known one.");
			}
			this.awaitingPrompt = false;
		}

		/// <summary>
		/// Reads what the shell prints until it stays quiet, and takes the last line as the prompt.
		/// </summary>
		private void WaitForPrompt()
		{
			StringBuilder output = new StringBuilder();
			Read(output, this.timeout, true);
			while (Read(output, QuietTime, false))
			{
			}

			string text = output.ToString();
			string last = text.Substring(text.LastIndexOf('\n') + 1).TrimStart('\r');
			if (last.Trim().Length == 0)
				throw new TerminalException(TerminalExceptionStatus.OperationFailure, "Unable to detect the shell prompt.");
			this.prompt = PromptMatcher.Create(null, new string[] { last });
			this.awaitingPrompt = false;
		}

		/// <summary>
		/// Drops the echoed command line and everything from the last prompt on.
		/// </summary>
		private string Trim(string output)
		{
			string marker = this.endMarker;
			if (marker != null)
			{
				// the marker line is both echoed (with a terminal) and printed
				int end = output.LastIndexOf(marker, StringComparison.Ordinal);
				if (end >= 0)
					output = output.Substring(0, end);
				int echo = output.LastIndexOf("echo " + marker, StringComparison.Ordinal);
				if (echo >= 0)
					output = output.Substring(0, echo);
			}
			else
			{
				int end = output.LastIndexOf('\n');
				output = end >= 0 ? output.Substring(0, end + 1) : string.Empty;
			}

			output = output.Replace("\r\n", "\n");
			if (this.lastCommand != null && output.StartsWith(this.lastCommand + "\n", StringComparison.Ordinal))
				output = output.Substring(this.lastCommand.Length + 1);
			return output;
		}

		/// <summary>
		/// Waits up to milliseconds for output and appends it; false when the channel closed or
		/// (unless mustArrive) nothing came.
		/// </summary>
		private bool Read(StringBuilder output, int milliseconds, bool mustArrive)
		{
			int microSeconds = milliseconds > 0 ? (int)Math.Min(milliseconds * 1000L, int.MaxValue) : -1;
			switch (this.channel.Poll(microSeconds))
			{
				case PollResult.DataAvailable:
					int n = this.channel.Receive(this.buffer, 0, this.buffer.Length);
					char[] chars = new char[this.decoder.GetCharCount(this.buffer, 0, n)];
					this.decoder.GetChars(this.buffer, 0, n, chars, 0);
					output.Append(chars);
					return n > 0;
				case PollResult.Closed:
					return false;
				default:
					if (mustArrive)
						throw new TerminalException(TerminalExceptionStatus.Timeout, string.Format(CultureInfo.InvariantCulture, "No response from the server within {0} ms.", milliseconds));
					return false;
			}
		}

		private void Send(string text)
		{
			byte[] data = this.encoding.GetBytes(text);
			int offset = 0;
			while (offset < data.Length)
				offset += this.channel.Send(data, offset, data.Length - offset);
		}
	}
}
