using System.Text.RegularExpressions;
using Rebex.Helpers;
using Rebex.TerminalEmulation;
using Xunit;

namespace DeviceTester.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void CircularBufferWrapsAroundAndRejectsOverflow()
        {
            var buffer = new CircularBuffer(8);
            buffer.Write(new byte[] { 1, 2, 3, 4, 5, 6 }, 0, 6);
            var read = new byte[6];
            Assert.Equal(6, buffer.Read(read, 0, 6));
            buffer.Write(new byte[] { 7, 8, 9, 10 }, 0, 4);
            Assert.Throws<System.InvalidOperationException>(() => buffer.Write(new byte[5], 0, 5));
            read = new byte[8];
            Assert.Equal(4, buffer.Read(read, 0, 8));
            Assert.Equal(new byte[] { 7, 8, 9, 10 }, new[] { read[0], read[1], read[2], read[3] });
            Assert.Equal(0, buffer.Length);
        }

        [Fact]
        public void GuessPromptKeepsUserAndHostAndAnyDirectory()
        {
            string prompt = PromptDetection.GuessPrompt("me@box:~/src$ ");
            Assert.StartsWith("regex:", prompt);
            Assert.Matches(new Regex(prompt.Substring(6)), "me@box:/etc$ ");
            Assert.Equal("string:> ", PromptDetection.GuessPrompt("> "));
        }
    }
}
