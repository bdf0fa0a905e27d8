/*
 * Reads characters from a channel reader, feeds them through an escape-sequence parser into a
 * nested screen handler, and optionally copies them to a log writer and to buffers for
 * data-received events. DB sets the active script session, runs one processing pass, then in a
 * finally block raises recorded events, hands the output buffer to a callback and clears shared
 * state. The screen handler reports output characters and screen changes back to the session, and
 * a Step result can set stopRequested to end the loop early. Log entries are queued while the
 * parser's IE flag is set and written once it clears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
namespace Rebex.TerminalEmulation
{
    class TerminalReceiver
    {
        /// <summary>
        /// The constructor creates the screen handler before the parser because the parser is built
        /// with the screen as its target.
        /// </summary>
        readonly IChannelReader reader; readonly ITerminalParser parser; readonly TerminalConsole screen; readonly IDataReceivedRaiser recorder; ScriptWalker session; bool stopRequested; readonly StringBuilder logBuffer; readonly StringBuilder recordedOutput; readonly StringBuilder recordedInput; TextWriter logWriter; int? lastLogTick; readonly Queue<string> pendingLogEntries; public TerminalReceiver(IChannelWriter parserSettings, IChannelReader inputReader, IScreenModel screenSettings, IDataReceivedRaiser inputRecorder)
        { screen = new ScreenHandler(this, screenSettings);reader = inputReader; recorder = inputRecorder; parser = new EscapeSequenceParser(screen, parserSettings);logBuffer = new StringBuilder();recordedOutput = new StringBuilder();recordedInput = new StringBuilder();pendingLogEntries = new Queue<string>(); }
        public ITerminalParser T { get { return parser; } }
        public TerminalConsole U { get { return screen; } }
        internal void V(TerminalOptions options) { parser.HE = options; }
        public int? W { get { return reader.CB; } }
        public void Z() { reader.DB(); }
        public bool AB { get { return reader.V; } }
        /// <summary>
        /// Converts milliseconds to microseconds, capped at int.MaxValue; zero or negative becomes
        /// 1 microsecond, so a non-positive timeout polls instead of waiting. For example, 3 becomes 3000.
        /// </summary>
        public int BB(int timeout) { if (timeout > 0) { timeout = (int)Math.Min(timeout * 1000L, int.MaxValue); } else { timeout = 1; } return reader.AB(timeout); }
        void ProcessInput()
        {
            // When reader.EB() is true, an entry built from reader.FB goes through GB before any
            // character is read.
            if (reader.EB()) { GB(TerminalLogEntries.B(reader.FB)); }
            // If the first read yields nothing, the method returns before logging elapsed time or
            // touching the screen.
            char ch; int available; if (!reader.BB(out ch, out available)) { return; }
            int now = Environment.TickCount; LogElapsed(now);
            if (available > 16) { screen.UI(); }
            // Both thresholds use the count from the first read; for example, 500 calls UI then
            // LetBitmapCache, while 2000 calls UI then WI.
            if (available > 0x400) { screen.WI(); } else { screen.LetBitmapCache(); }
            logBuffer.Length = 0; var remaining = available;
            do
            {
                if (logWriter != null) { logBuffer.Append(ch); }
                if (recorder.HasDataReceivedEvents) { recordedInput.Append(ch); }
                // A stop request set by the session during parsing flushes the screen and ends the
                // loop at once.
                parser.KE(ch); screen.EnsureCacheFlushed(); FlushPendingLog(); if (stopRequested) { screen.Flush(); break; }
                // remaining limits the loop to available+1 characters; with available 2, at most
                // three characters are processed even if more are readable.
                remaining--; if (remaining < 0) { break; }
                var hasMore = reader.BB(out ch, out available); if (!hasMore) { break; }
            } while (true); if (logWriter != null) { logWriter.Write(logBuffer.ToString()); logBuffer.Length = 0; }
            screen.Flush(); screen.VI(); screen.XI();
        }
        public bool DB(ScriptWalker activeSession, Action<StringBuilder> onOutput)
        {
            try
            { session = activeSession; screen.YI(); ProcessInput(); return stopRequested; }
            finally
            {
                // Because this runs even when processing throws, the session and stop flag are
                // always reset and both buffers emptied; events are raised only if input was
                // recorded.
                screen.ZI(); stopRequested = false; session = null; if (recordedInput.Length > 0) { recorder.SendToEvents(recordedInput, recordedOutput); }
                if (onOutput != null) { onOutput(recordedOutput); }
                recordedInput.Length = 0; recordedOutput.Length = 0;
            }
        }
        public void EB(TextWriter writer)
        {
            // Assigning the same writer again does nothing; a new writer resets elapsed-time
            // tracking and first receives parser.JE.
            if (logWriter == writer) { return; }
            logWriter = writer; lastLogTick = null;
            if (writer != null) { logWriter.Write(parser.JE); }
        }
        /// <summary>
        /// Routed through GB, so this entry follows the same queuing rule as other log entries.
        /// </summary>
        public void FB() { GB(string.Format("{0}{1}{2}", TerminalLogEntries.C, ((EscapeSequenceParser)parser).NE, TerminalLogEntries.D)); }
        public void GB(string entry)
        {
            // While parser.IE is set, entries wait in the queue until FlushPendingLog runs after a
            // later character.
            if (logWriter == null) { return; } if (!parser.IE) { logWriter.Write(entry); return; }
            pendingLogEntries.Enqueue(entry);
        }
        void LogElapsed(int tick)
        {
            if (logWriter == null) { return; }
            // An entry is logged only after at least 40 ms; ticks 100 then 130 log nothing and
            // keep 100, then 150 logs 50. The first call only records the tick.
            if (lastLogTick != null)
            { int elapsed = tick - lastLogTick.Value; if (elapsed >= 40) { GB(TerminalLogEntries.A(elapsed)); lastLogTick = tick; } } else { lastLogTick = tick; }
        }
        void FlushPendingLog()
        {
            if (parser.IE) { return; } if (logWriter == null) { return; }
            while (pendingLogEntries.Count > 0) { logWriter.Write(pendingLogEntries.Dequeue()); }
        }
        class ScreenHandler : TerminalConsole
        {
            readonly TerminalReceiver owner;
            public ScreenHandler(TerminalReceiver terminal, IScreenModel settings) : base(settings)
            { owner = terminal; }
            public override void TG(char ch)
            {
                // Each character reaches the session's events before base handling, then is
                // appended to recordedOutput for DB's callback.
                var activeSession = owner.session; if (activeSession != null) { activeSession.Events.CB(ch, OG, NG); }
                base.TG(ch); owner.recordedOutput.Append(ch);
            }
            /// <summary>
            /// The value returned by Step becomes the stop request checked after each parsed
            /// character.
            /// </summary>
            protected override void OnChanged() { var activeSession = owner.session; if (activeSession != null) { owner.stopRequested = activeSession.Step(); return; } }
            protected override void OnWidthChanged() { owner.FB(); var activeSession = owner.session; if (activeSession != null) { activeSession.Events.AB(new Size(KG, LG)); } }
        }
    }
}
