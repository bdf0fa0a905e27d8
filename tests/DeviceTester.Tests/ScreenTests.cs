using System;
using Rebex.TerminalEmulation;
using Xunit;

namespace DeviceTester.Tests
{
    public class ScreenTests
    {
        static string Key(KeyboardSimulator keys, ConsoleKey key, char c = '\0', bool shift = false, bool alt = false, bool ctrl = false)
        {
            return keys.GetKeyBytes(new ConsoleKeyInfo(c, key, shift, alt, ctrl));
        }

        [Fact]
        public void KeyboardSimulatorEncodesArrowsFunctionAndControlKeys()
        {
            var options = new TerminalOptions();
            var keys = new KeyboardSimulator { TerminalOptions = options };
            Assert.Equal("\x1b[A", Key(keys, ConsoleKey.UpArrow));
            Assert.Equal("\x1bOP", Key(keys, ConsoleKey.F1));
            Assert.Equal("\x1bOP;2", Key(keys, ConsoleKey.F1, shift: true));
            Assert.Equal("\x1b[17~", Key(keys, ConsoleKey.F6));
            Assert.Equal("\x03", Key(keys, ConsoleKey.C, 'c', ctrl: true));
            Assert.Equal("\x1bx", Key(keys, ConsoleKey.X, 'x', alt: true));
            Assert.Equal("\r", Key(keys, ConsoleKey.Enter, '\r'));
            Assert.Equal("\x7f", Key(keys, ConsoleKey.Backspace, '\b'));

            options.FunctionKeysMode = FunctionKeysMode.Linux;
            options.CursorKeyMode = CursorKeyMode.Application;
            Assert.Equal("\x1bOA", Key(keys, ConsoleKey.UpArrow));
            Assert.Equal("\x1b[[A", Key(keys, ConsoleKey.F1));
            Assert.Equal("\x1b[21~", Key(keys, ConsoleKey.F10));
        }
    }
}
