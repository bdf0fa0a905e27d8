/*
 * Drives the VirtualTerminal and its Scripting layer against an in-memory channel, with no
 * network. Each test binds a PlayedChannel, feeds host output through Play or an automatic Reply,
 * and checks what the terminal parsed and what was sent. PlayedChannel keeps one queue of byte
 * chunks, and a lock on that queue guards it between the test thread that plays data and the
 * terminal that polls and receives it. Hangup marks the end of the stream. Bind gives each
 * terminal a 5-second scripting timeout, so a mismatch fails the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Rebex.TerminalEmulation;
using Xunit;

namespace DeviceTester.Tests
{
    public class ScriptingTests
    {
        /// <summary>
        /// Test-only channel: plays host output (queued by the test or answered to what is sent) and records what is sent.
        /// </summary>
        class PlayedChannel : ShellChannel, IShellChannelFactory
        {
            /// <summary>
            /// Chunks of host output in play order; the queue object is also the lock and the
            /// monitor that Poll waits on.
            /// </summary>
            readonly Queue<byte[]> output = new Queue<byte[]>();
            readonly StringBuilder sent = new StringBuilder();
            bool closed;
            /// <summary>
            /// Bytes of the head chunk already handed out by Receive; reset to 0 whenever that
            /// chunk is dequeued.
            /// </summary>
            int played;
            /// <summary>
            /// When set, called with each sent text; a non-null result is queued as host output, so
            /// the channel can echo and answer commands as a host would.
            /// </summary>
            public Func<string, string> Reply;

            public string Sent { get { lock (output) return sent.ToString(); } }

            public void Play(string text)
            {
                // PulseAll wakes a Poll blocked in Monitor.Wait, so it sees the new chunk without
                // waiting out its timeout.
                lock (output) { output.Enqueue(Encoding.ASCII.GetBytes(text)); Monitor.PulseAll(output); }
            }

            public void Hangup()
            {
                lock (output) { closed = true; Monitor.PulseAll(output); }
            }

            public ShellChannel CreateShellChannel(TerminalOptions options, int columns, int rows) { return this; }
            public override ShellChannelOptions Options { get { return ShellChannelOptions.Shell | ShellChannelOptions.Terminal; } }
            /// <summary>
            /// Counts only the unread rest of the head chunk, not the whole queue; for example, a
            /// 10-byte head chunk with played at 4 reports 6.
            /// </summary>
            public override int Available { get { lock (output) return output.Count == 0 ? 0 : output.Peek().Length - played; } }
            /// <summary>
            /// Stays connected after Hangup until the queued output is drained, so data played
            /// before a hangup can still be read.
            /// </summary>
            public override bool Connected { get { lock (output) return !closed || output.Count > 0; } }
            public override int TerminalWidth { get { return 80; } }
            public override int TerminalHeight { get { return 24; } }
            public override ShellChannelState GetConnectionState() { return Connected ? ShellChannelState.Connected : ShellChannelState.NotConnected; }
            public override void SetTerminalSize(int width, int height) { }
            public override void Close() { Hangup(); }

            /// <summary>
            /// Waits up to microSeconds / 1000 ms for data; queued data wins over the closed flag,
            /// so Closed is reported only after everything has been received.
            /// </summary>
            public override PollResult Poll(int microSeconds)
            {
                lock (output)
                {
                    if (output.Count == 0 && !closed)
                        Monitor.Wait(output, microSeconds / 1000);
                    if (output.Count > 0)
                        return PollResult.DataAvailable;
                    return closed ? PollResult.Closed : PollResult.NoData;
                }
            }

            /// <summary>
            /// The text goes into sent before Reply runs, so a command is recorded before any
            /// answer to it can be played back.
            /// </summary>
            public override int Send(byte[] buffer, int offset, int count)
            {
                string text = Encoding.ASCII.GetString(buffer, offset, count);
                lock (output) sent.Append(text);
                string reply = Reply == null ? null : Reply(text);
                if (reply != null)
                    Play(reply);
                return count;
            }

            /// <summary>
            /// Copies from the head chunk only, so one call never spans two chunks; a 10-byte chunk
            /// read with count 4 yields 4, 4, then 2 before the next chunk starts.
            /// </summary>
            public override int Receive(byte[] buffer, int offset, int count)
            {
                lock (output)
                {
                    if (output.Count == 0)
                        return 0;
                    byte[] chunk = output.Peek();
                    int n = Math.Min(count, chunk.Length - played);
                    Array.Copy(chunk, played, buffer, offset, n);
                    played += n;
                    if (played == chunk.Length)
                    {
                        output.Dequeue();
                        played = 0;
                    }
                    return n;
                }
            }
        }

        /// <summary>
        /// The channel is its own factory, and every scripting wait is capped at 5000 ms.
        /// </summary>
        static VirtualTerminal Bind(PlayedChannel channel)
        {
            var terminal = new VirtualTerminal(80, 24);
            terminal.Bind(channel);
            terminal.Scripting.Timeout = 5000;
            return terminal;
        }

#pragma warning disable 618
        /// <summary>
        /// Warning 618 concerns use of obsolete members and is suppressed around this test only.
        /// </summary>
        [Fact]
        public void ProcessKeepsTextAndDropsEscapeSequences()
        {
            var channel = new PlayedChannel();
            using (var terminal = Bind(channel))
            {
                terminal.SendToServer("ls");
                // Colour-on, colour-off and erase-to-end-of-line sequences surround the text; only
                // the printable characters and the CRLF should reach ReceivedData.
                channel.Play("\x1b[1;32mfile.txt\x1b[0m\x1b[K done\r\n");
                Assert.Equal(TerminalState.DataReceived, terminal.Process(1000));
                Assert.Equal("file.txt done\r\n", terminal.ReceivedData);
                // SendToServer sent the text as given, with no newline added.
                Assert.Equal("ls", channel.Sent);
            }
        }
#pragma warning restore 618

        [Fact]
        public void SendCommandThenReadUntilStringRegexAndMaskPrompts()
        {
            var channel = new PlayedChannel();
            // Echoes the trimmed command, prints one output line, then the prompt; ReadUntilPrompt
            // is expected to drop the echoed line and return only the output line.
            channel.Reply = sent => sent.Trim() + "\r\nout " + sent.Trim() + "\r\nme@box:~$ ";
            using (var terminal = Bind(channel))
            {
                Scripting scripting = terminal.Scripting;
                // The prefix chooses how the prompt is matched: string for exact text, regex for a
                // .NET pattern, mask for a wildcard.
                scripting.Prompt = "string:me@box:~$ ";
                scripting.SendCommand("uname");
                Assert.Equal("out uname\r\n", scripting.ReadUntilPrompt());
                Assert.True(scripting.LastResult.IsPrompt);

                scripting.Prompt = @"regex:me@\w+:[^$]*\$ ";
                scripting.SendCommand("pwd");
                Assert.Equal("out pwd\r\n", scripting.ReadUntilPrompt());

                scripting.Prompt = "mask:me@*$ ";
                scripting.SendCommand("id");
                Assert.Equal("out id\r\n", scripting.ReadUntilPrompt());

                // a mask's * could span the output; the prompt is cut from the last line alone
                scripting.Prompt = "mask:*$ ";
                scripting.SendCommand("who");
                Assert.Equal("out who\r\n", scripting.ReadUntilPrompt());
                // Shows that SendCommand wrote the first command to the channel; the rest of Sent
                // is not checked.
                Assert.StartsWith("uname", channel.Sent);
            }
        }

        [Fact]
        public void WaitForTellsWhichEventMatched()
        {
            var channel = new PlayedChannel();
            using (var terminal = Bind(channel))
            {
                var ok = ScriptEvent.FromString("OK");
                // The pattern needs the trailing \r, so it matches only once that line's carriage
                // return has arrived; group 2 captures the number.
                var error = ScriptEvent.FromRegex(new Regex(@"ERR(OR)? ([0-9]+)\r"));
                channel.Play("working\r\nERROR 42\r\n");
                ScriptMatch match = terminal.Scripting.WaitFor(ok, error);
                Assert.True(match.Success);
                Assert.False(match.IsEventMatched(ok));
                Assert.Equal("42", match.GetMatchInfoByEvent(error).MatchedRegex.Groups[2].Value);
                // Position is the screen cell of the match, column 0 and row 1, because "working"
                // took the first row.
                Assert.Equal(new System.Drawing.Point(0, 1), match.GetMatchInfoByEvent(error).Position);
            }
        }

        [Fact]
        public void TimeoutRaisesUnlessWaitedFor()
        {
            var channel = new PlayedChannel();
            using (var terminal = Bind(channel))
            {
                Scripting scripting = terminal.Scripting;
                // 200 ms replaces the 5000 ms set by Bind, so each wait here ends quickly.
                scripting.Timeout = 200;
                var e = Assert.Throws<TerminalException>(() => scripting.WaitFor(ScriptEvent.FromString("never")));
                Assert.Equal(TerminalExceptionStatus.Timeout, e.Status);
                Assert.True(scripting.WaitFor(ScriptEvent.FromString("never"), ScriptEvent.Timeout).IsTimeout);
            }
        }

        [Fact]
        public void ClosedChannelEndsReading()
        {
            var channel = new PlayedChannel();
            using (var terminal = Bind(channel))
            {
                Scripting scripting = terminal.Scripting;
                channel.Play("last words\r\n");
                channel.Hangup();
                Assert.Equal("last words\r\n", scripting.ReadUntil(ScriptEvent.Closed));
                Assert.True(scripting.LastResult.IsClosed);
                // Once the channel has closed and drained, ReadLine throws with ReceivingError
                // instead of returning.
                var e = Assert.Throws<TerminalException>(() => scripting.ReadLine());
                Assert.Equal(TerminalExceptionStatus.ReceivingError, e.Status);
            }
        }
    }
}
