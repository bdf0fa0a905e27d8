/*
 * Tests the Windows Forms TerminalControl and SshTerminalControl: screen contents, key and mouse
 * input, painting, selection, disposal, threading and live SSH sessions. PlayedChannel here is a
 * byte queue that is always connected and never waits long; Play fills it and the control reads
 * it. TypedTerminal calls the control's protected key, mouse and paint handlers directly, so input
 * and painting can be driven without a user or a visible window. Screen changes arrive
 * asynchronously, so tests pump the message loop with PumpUntil until a condition holds or the
 * time runs out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Rebex.TerminalEmulation;
using Xunit;

namespace DeviceTester.Tests
{
    public class TerminalControlTests
    {
        /// <summary>
        /// Test-only channel: plays queued host output and records what is sent.
        /// </summary>
        class PlayedChannel : ShellChannel, IShellChannelFactory
        {
            /// <summary>
            /// Single bytes rather than chunks, so Receive can return any count and Available is
            /// just the queue length.
            /// </summary>
            readonly Queue<byte> output = new Queue<byte>();
            /// <summary>
            /// Public and locked on itself in Send; tests read it and clear it between steps.
            /// </summary>
            public readonly StringBuilder Sent = new StringBuilder();

            public void Play(string text) { lock (output) foreach (byte b in Encoding.ASCII.GetBytes(text)) output.Enqueue(b); }
            public ShellChannel CreateShellChannel(TerminalOptions options, int columns, int rows) { return this; }
            public override ShellChannelOptions Options { get { return ShellChannelOptions.Shell | ShellChannelOptions.Terminal; } }
            public override int Available { get { lock (output) return output.Count; } }
            public override bool Connected { get { return true; } }
            public override int TerminalWidth { get { return 80; } }
            public override int TerminalHeight { get { return 24; } }
            public override ShellChannelState GetConnectionState() { return ShellChannelState.Connected; }
            public override void SetTerminalSize(int width, int height) { }
            public override void Close() { }

            /// <summary>
            /// Sleeps at most 20 ms, whatever the requested poll time, so the control re-checks
            /// often; it never reports Closed because this channel never closes.
            /// </summary>
            public override PollResult Poll(int microSeconds)
            {
                if (Available == 0)
                    System.Threading.Thread.Sleep(Math.Min(microSeconds / 1000, 20));
                return Available > 0 ? PollResult.DataAvailable : PollResult.NoData;
            }

            public override int Send(byte[] buffer, int offset, int count)
            {
                lock (Sent) Sent.Append(Encoding.ASCII.GetString(buffer, offset, count));
                return count;
            }

            public override int Receive(byte[] buffer, int offset, int count)
            {
                lock (output)
                {
                    int n = 0;
                    while (n < count && output.Count > 0)
                        buffer[offset + n++] = output.Dequeue();
                    return n;
                }
            }
        }

        /// <summary>Types keys through the control's own key handlers, as a keyboard would, and paints as a window would.</summary>
        class TypedTerminal : TerminalControl
        {
            public void Paint(Graphics g, Rectangle invalid) { OnPaint(new PaintEventArgs(g, invalid)); }

            /// <summary>
            /// Raises key down, then key press only when a character is given, then key up with the
            /// modifier bits stripped; Ctrl+C passes no character, so its 0x03 must come from the
            /// key down alone.
            /// </summary>
            public void Type(Keys key, char? keyChar)
            {
                OnKeyDown(new KeyEventArgs(key));
                if (keyChar.HasValue)
                    OnKeyPress(new KeyPressEventArgs(keyChar.Value));
                OnKeyUp(new KeyEventArgs(key & ~Keys.Modifiers));
            }

            /// <summary>
            /// Holds Ctrl, as ControlKey plus the Control modifier flag, around the gesture; the
            /// move is skipped when both points are equal, so that gesture is a plain click.
            /// </summary>
            public void Drag(bool ctrl, Point from, Point to)
            {
                if (ctrl)
                    OnKeyDown(new KeyEventArgs(Keys.ControlKey | Keys.Control));
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
                if (to != from)
                    OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
                if (ctrl)
                    OnKeyUp(new KeyEventArgs(Keys.ControlKey));
            }

            /// <summary>
            /// Presses and releases the left button at pixel (2, 2), inside the first cell, with
            /// Ctrl held.
            /// </summary>
            public void CtrlClick()
            {
                OnKeyDown(new KeyEventArgs(Keys.ControlKey | Keys.Control));
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));
                OnKeyUp(new KeyEventArgs(Keys.ControlKey));
            }
        }

        /// <summary>
        /// Runs DoEvents every 20 ms, so posted control updates are handled on this thread. The
        /// subtraction form of the deadline check stays correct when TickCount wraps around. The
        /// final done() call lets a condition met on the last pass still count.
        /// </summary>
        internal static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            int end = Environment.TickCount + milliseconds;
            while (!done() && Environment.TickCount - end < 0)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return done();
        }

        [Fact]
        public void ShowsPlayedOutputAndSendsTypedKeys()
        {
            var channel = new PlayedChannel();
            using (var form = new Form())
            using (var terminal = new TypedTerminal())
            {
                form.Controls.Add(terminal);
                form.Show();
                terminal.Bind(channel);
                // Turns on mouse reporting (mode 1000), prints hello in green, then starts a
                // second line; the pump waits for the second line because it is written last.
                channel.Play("\x1b[?1000h\x1b[1;32mhello\x1b[0m\r\n  world");
                Assert.True(PumpUntil(() => terminal.Screen.GetRegionText(0, 1, 7, 1)[0] == "  world", 5000));
                Assert.Equal("hello", terminal.Screen.GetRegionText(0, 0, 5, 1)[0]);
                // The cursor sits after the two spaces and five letters of the second line, at
                // column 7.
                Assert.Equal(7, terminal.Screen.CursorLeft);

                terminal.Type(Keys.L, 'l');
                terminal.Type(Keys.C | Keys.Control, null);
                terminal.Type(Keys.Enter, '\r');
                // Keys reach the channel as typed: l, then Ctrl+C as 0x03, then Enter as CR.
                Assert.Equal("l\x03\r", channel.Sent.ToString());

                // the host asked for mouse reports (mode 1000): a Ctrl+click on cell (0, 0) is
                // reported as a press and a release with the Ctrl bit (16)
                channel.Sent.Length = 0;
                terminal.CtrlClick();
                // Each report is ESC [ M and three bytes offset by 32. 0 is 48 = 32 + 16 (Ctrl) +
                // 0 (left button); 3 is 51 = 32 + 16 + 3 (release); each ! is 33 = 32 + 1, because
                // column 0 and row 0 are sent counted from 1.
                Assert.Equal("\x1b[M0!!\x1b[M3!!", channel.Sent.ToString());
            }
        }

        [Fact]
        public void PaintAfterAMarginOnlyPaintDrawsTheCells()
        {
            using (var terminal = new TypedTerminal())
            using (var image = new Bitmap(20, 20))
            using (var g = Graphics.FromImage(image))
            {
                // first only the margin, right of the 80 columns, is invalid, then the first cells
                terminal.Paint(g, new Rectangle(5000, 0, 10, 10));
                terminal.Paint(g, new Rectangle(0, 0, 10, 10));
                Assert.Equal(255, image.GetPixel(5, 5).A);
            }
        }

        [Fact]
        public void PlainClickAfterABlockDragAndResetInBlockModeSelectNothing()
        {
            using (var form = new Form())
            using (var terminal = new TypedTerminal())
            {
                form.Controls.Add(terminal);
                form.Show();
                terminal.Screen.Write("hello world");
                // CellSize turns cells into pixels: x = 4 * width + 1 lies inside the fifth cell,
                // so the drag covers cells 0 to 4, which spell hello.
                Size cell = terminal.CellSize;
                // Ctrl+drag over the first five cells selects a block; a plain click far off selects nothing
                terminal.Drag(true, new Point(1, 1), new Point(4 * cell.Width + 1, 1));
                Assert.Equal("hello", terminal.GetSelectedText());
                Point far = new Point(8 * cell.Width + 1, 1);
                // The same start and end point in the ninth cell makes a plain click with no drag.
                terminal.Drag(false, far, far);
                Assert.Null(terminal.GetSelectedText());

                terminal.SelectionMode = TextSelectionMode.Block;
                // Selects cells 0 to 4 of row 0 in block mode; ResetSelection must clear that
                // selection.
                terminal.SetSelection(0, 0, 4, 0);
                terminal.ResetSelection();
                Assert.Null(terminal.GetSelectedText());
            }
        }

        [Fact]
        public void DisposeStopsTheCursorBlinking()
        {
            // A positive interval turns blinking on; after Dispose the interval must read 0.
            var terminal = new TerminalControl { CursorBlinkingInterval = 500 };
            terminal.Dispose();
            Assert.Equal(0, terminal.CursorBlinkingInterval);
        }

        [Fact]
        public void ProcessingStopsWhileTheWorkerWaitsForTheUiThread()
        {
            var channel = new PlayedChannel();
            bool stopped = false;
            var ui = new System.Threading.Thread(() =>
            {
                using (var form = new Form())
                using (var terminal = new TerminalControl())
                {
                    form.Controls.Add(terminal);
                    form.Show();
                    terminal.Bind(channel);
                    // the worker scrolls lines into the history and asks this thread, busy here,
                    // to update the scroll bar
                    channel.Play(new StringBuilder().Insert(0, "line\r\n", 30).ToString());
                    System.Threading.Thread.Sleep(500);
                    terminal.SetDataProcessingMode(DataProcessingMode.None);
                    stopped = true;
                }
            });
            // Background, so a thread that stays stuck does not keep the test process alive; STA,
            // because Windows Forms controls need a single-threaded apartment.
            ui.IsBackground = true;
            ui.SetApartmentState(System.Threading.ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(20000) && stopped);
        }


        [Fact]
        public void SshTerminalControlConnectsLogsInAndShowsThePrompt()
        {
            using (var form = new Form())
            using (var terminal = new SshTerminalControl())
            {
                form.Controls.Add(terminal);
                form.Show();
                terminal.ServerName = TestSettings.SshHost;
                terminal.ServerPort = TestSettings.SshPort;
                terminal.UserName = TestSettings.SshUser;
                terminal.UserPassword = TestSettings.SshPassword;
                bool connected = false;
                terminal.Connected += delegate { connected = true; };
                terminal.Connect();
                Assert.True(connected);
                // Reads the 80-cell row under the cursor, with trailing blanks removed.
                Func<string> cursorLine = () => terminal.Screen.GetRegionText(0, terminal.Screen.CursorTop, 80, 1)[0].TrimEnd();
                // The current line is the assertion message, so a failure shows what was on
                // screen.
                Assert.True(PumpUntil(() => cursorLine().EndsWith("$"), 10000), cursorLine());
                terminal.Disconnect();
            }
        }

        [Fact]
        public void SshTerminalControlInAFormUnderAMessageLoopShowsThePrompt()
        {
            Exception error = null;
            string prompt = "";
            System.Threading.ThreadExceptionEventHandler record = (sender, e) => error = error ?? e.Exception;
            Application.ThreadException += record;
            try
            {
                using (var form = new Form())
                using (var closer = new Timer { Interval = 100 })
                {
                    var terminal = new SshTerminalControl { Dock = DockStyle.Fill, ServerName = TestSettings.SshHost, ServerPort = TestSettings.SshPort, UserName = TestSettings.SshUser, UserPassword = TestSettings.SshPassword };
                    form.Controls.Add(terminal);
                    // Connect runs from Shown, once the form is on screen and the loop is running;
                    // the timer then reads the cursor line every 100 ms.
                    form.Shown += delegate { terminal.Connect(); closer.Start(); };
                    int end = Environment.TickCount + 10000;
                    closer.Tick += delegate
                    {
                        prompt = terminal.Screen.GetRegionText(0, terminal.Screen.CursorTop, terminal.Screen.Columns, 1)[0].TrimEnd();
                        // Closing the form ends Application.Run once the line ends in $ or 10 s
                        // have passed; the last line read is asserted after the loop.
                        if (prompt.EndsWith("$") || Environment.TickCount - end > 0)
                            form.Close();
                    };
                    Application.Run(form);
                }
            }
            finally
            {
                // ThreadException is static, so the handler is removed in finally, or it would
                // outlive the test.
                Application.ThreadException -= record;
            }
            Assert.Null(error);
            Assert.EndsWith("$", prompt);
        }
    }
}
