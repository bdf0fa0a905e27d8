/*
 * Drives TerminalScreenBuffer through its IScreenModel and IScreenOperations interfaces. It checks
 * the text, history, cursor position, text capture and rendered bitmap the buffer yields. It also
 * checks the escape sequences KeyboardSimulator produces for keys under default and changed
 * TerminalOptions. Every screen is built by CreateScreen around a Host whose only state is a count
 * of BH calls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Rebex.TerminalEmulation;
using Xunit;

namespace DeviceTester.Tests
{
    public class ScreenTests
    {
        /// <summary>
        /// All members are empty except BH, whose calls are counted so a test can check them.
        /// </summary>
        class Host : IScreenOwner
        {
            public int HistoryChanges;
            public void AH() { }
            public void BH() { HistoryChanges++; }
            public void CH(ActionRequestEventArgs args) { }
            public void DH() { }
            public void EH(ref int foreColor, ref int backColor) { }
        }

        static TerminalScreenBuffer CreateScreen(TerminalGraphics graphics, Host host, int columns, int rows, TerminalFont font)
        {
            var screen = new TerminalScreenBuffer(graphics, null, host, columns, rows, font);
            // Each screen gets a fresh TerminalOptions through XK right after construction.
            screen.XK(new TerminalOptions());
            return screen;
        }

        [Fact]
        public void ScreenPrintsWrapsScrollsIntoHistoryAndCapturesText()
        {
            var host = new Host();
            // A 10-column, 3-row screen. The tab puts c in column 8, and 0123456789 fills row two
            // exactly, so XY wraps to row three. The line with z then pushes the first row up.
            TerminalScreenBuffer screen = CreateScreen(TerminalGraphics.Create(), host, 10, 3, null);
            ((IScreenModel)screen).TG("ab\tc\r\n0123456789XY\r\nz");

            // One row has scrolled off, which shows once in NI and once in the count of BH calls.
            Assert.Equal(1, screen.NI);
            Assert.Equal(1, host.HistoryChanges);
            // Entry 9, the last column of the 10-wide screen, is expected to carry IgnoreEndOfLine
            // after the wrap.
            Assert.True(((IScreenModel)screen).RI[9].IgnoreEndOfLine);
            var text = new TerminalScreen(screen, null);
            Assert.Equal(new[] { "0123456789", "XY        ", "z         " }, text.GetRegionText(0, 0, 10, 3));
            // The cursor sits just after z, on the third row.
            Assert.Equal(1, text.CursorLeft);
            Assert.Equal(2, text.CursorTop);

            var output = new MemoryStream();
            // Capturing with SaveHistory includes the scrolled-off row, so four lines come out;
            // trailing spaces are trimmed before comparing.
            screen.RM(output, TerminalCaptureFormat.Text, TerminalCaptureOptions.SaveHistory, null, TerminalCaptureBuffer.A);
            string[] lines = Encoding.UTF8.GetString(output.ToArray()).Replace("\r", "").TrimEnd('\n').Split('\n');
            Assert.Equal(new[] { "ab      c", "0123456789", "XY", "z" }, Array.ConvertAll(lines, l => l.TrimEnd()));
        }

        [Fact]
        public void BitmapDrawingShowsCellColours()
        {
            var font = TerminalFont.FontX;
            TerminalScreenBuffer screen = CreateScreen(TerminalGraphics.Create(), new Host(), 4, 2, font);
            IScreenOperations cells = screen;
            // CG 9 and DG 4 are set before W and a space are printed on a 4-by-2 screen.
            cells.CG = 9;
            cells.DG = 4;
            ((IScreenModel)screen).TG("W ");
            using (Bitmap image = screen.JM(font))
            {
                Assert.Equal(4 * font.Width, image.Width);
                Color blue = TerminalPalette.Ansi.GetColor(4);
                // The middle of cell two, the printed space, must show palette colour 4. The
                // middle of cell three on row two, never written, must be black.
                Assert.Equal(blue.ToArgb(), image.GetPixel(font.Width * 3 / 2, font.Height / 2).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), image.GetPixel(font.Width * 5 / 2, font.Height * 3 / 2).ToArgb());
                // Somewhere in the first cell, where W is drawn, a strongly red pixel must appear.
                bool red = false;
                for (int x = 0; x < font.Width; x++)
                    for (int y = 0; y < font.Height; y++)
                        red |= image.GetPixel(x, y).R > 200 && image.GetPixel(x, y).B < 100;
                Assert.True(red);
            }
        }

        static string Key(KeyboardSimulator keys, ConsoleKey key, char c = '\0', bool shift = false, bool alt = false, bool ctrl = false)
        {
            // The character stays zero for keys such as arrows and function keys.
            return keys.GetKeyBytes(new ConsoleKeyInfo(c, key, shift, alt, ctrl));
        }

        [Fact]
        public void KeyboardSimulatorEncodesArrowsFunctionAndControlKeys()
        {
            var options = new TerminalOptions();
            var keys = new KeyboardSimulator { TerminalOptions = options };
            // Defaults: ESC [ A for up, ESC O P for F1, and the xterm modifier 2 for shift.
            Assert.Equal("\x1b[A", Key(keys, ConsoleKey.UpArrow));
            Assert.Equal("\x1bOP", Key(keys, ConsoleKey.F1));
            Assert.Equal("\x1b[1;2P", Key(keys, ConsoleKey.F1, shift: true));
            Assert.Equal("\x1b[17~", Key(keys, ConsoleKey.F6));
            // Ctrl+C gives 0x03, Alt puts ESC in front of the character, and Backspace sends DEL
            // rather than 0x08.
            Assert.Equal("\x03", Key(keys, ConsoleKey.C, 'c', ctrl: true));
            Assert.Equal("\x1bx", Key(keys, ConsoleKey.X, 'x', alt: true));
            Assert.Equal("\r", Key(keys, ConsoleKey.Enter, '\r'));
            Assert.Equal("\x7f", Key(keys, ConsoleKey.Backspace, '\b'));

            // The simulator holds this same options object, so these changes apply to the keys
            // below.
            options.FunctionKeysMode = FunctionKeysMode.Linux;
            options.CursorKeyMode = CursorKeyMode.Application;
            Assert.Equal("\x1bOA", Key(keys, ConsoleKey.UpArrow));
            Assert.Equal("\x1b[[A", Key(keys, ConsoleKey.F1));
            Assert.Equal("\x1b[21~", Key(keys, ConsoleKey.F10));
        }
    }
}
