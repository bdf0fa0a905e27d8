using System.Text;
using Rebex.TerminalEmulation;
using Xunit;

namespace DeviceTester.Tests
{
    public class ParserTests
    {
        // The screen host and the reply channel of the parser.
        class Host : IScreenOwner, IChannelWriter
        {
            public readonly StringBuilder Replies = new StringBuilder();
            public void AH() { }
            public void BH() { }
            public void CH(ActionRequestEventArgs args) { }
            public void DH() { }
            public void EH(ref int foreColor, ref int backColor) { }
            public void W(string data) { Replies.Append(data); }
            public void W(byte[] data, int offset, int count) { }
        }

        readonly Host host = new Host();
        readonly TerminalScreenBuffer screen;
        readonly TerminalConsole console;
        readonly EscapeSequenceParser parser;

        public ParserTests()
        {
            // A screen of 10 columns by 5 rows; Row and Cell both assume the width of 10.
            screen = new TerminalScreenBuffer(TerminalGraphics.Create(), null, host, 10, 5, null);
            screen.XK(new TerminalOptions());
            console = new TerminalConsole(screen);
            parser = new EscapeSequenceParser(console, host);
        }

        void Feed(string data)
        {
            foreach (char c in data)
                parser.KE(c);
            // Flushed after every feed so that the rows read next include everything fed.
            console.Flush();
        }

        string Row(int row)
        {
            var sb = new StringBuilder();
            ((IScreenModel)screen).TI(row, 0, 10, sb);
            return sb.ToString();
        }

        TerminalCell Cell(int x, int y)
        {
            // Cells are stored row by row, 10 to a row.
            return ((IScreenModel)screen).RI[y * 10 + x];
        }

        [Fact]
        public void CursorAddressingMovesTheCursor()
        {
            // Parameters are 1-based and each printed character moves the cursor one right:
            // ESC[3;4H puts x at row 2, column 3; ESC[2A puts y at row 0, column 4; ESC[7G puts z
            // at column 6; ESC[3d puts w at row 2, column 7; ESC[E puts v at row 3, column 0; then
            // 3 right gives u at 4 and 2 left gives t at 3.
            Feed("\u001b[3;4Hx\u001b[2Ay\u001b[7Gz\u001b[3dw\u001b[Ev\u001b[3Cu\u001b[2Dt");
            Assert.Equal("    y z   ", Row(0));
            Assert.Equal("   x   w  ", Row(2));
            Assert.Equal("v  tu     ", Row(3));
        }

        [Fact]
        public void EraseInLineAndDisplayClearsAroundTheCursor()
        {
            // The cursor is at row 1, column 4: ESC[K clears columns 4 to 9 of row 1, and ESC[1J
            // clears everything before and including the cursor, so rows 0 and 1 end up blank.
            Feed("aaaaaaaaaa\r\nbbbbbbbbbb\r\ncccccccccc\u001b[2;5H\u001b[K\u001b[1J");
            Assert.Equal("          ", Row(0));
            Assert.Equal("          ", Row(1));
            Assert.Equal("cccccccccc", Row(2));
            // ESC[2X clears columns 2 and 3 without moving the cursor, so ESC[0J still clears from
            // column 2 onward.
            Feed("\u001b[3;3H\u001b[2X\u001b[0J");
            Assert.Equal("cc        ", Row(2));
        }

        [Fact]
        public void InsertAndDeleteLinesStayInsideTheScrollRegion()
        {
            // The region is rows 1 to 3 (0-based). Inserting at row 1 pushes "3" out of the
            // region's bottom and leaves row 4 as it was.
            Feed("0\r\n1\r\n2\r\n3\r\n4\u001b[2;4r\u001b[2;1H\u001b[L");
            Assert.Equal(new[] { "0", "", "1", "2", "4" }, new[] { Row(0).Trim(), Row(1).Trim(), Row(2).Trim(), Row(3).Trim(), Row(4).Trim() });
            Feed("\u001b[2;1H\u001b[M");
            Assert.Equal(new[] { "0", "1", "2", "", "4" }, new[] { Row(0).Trim(), Row(1).Trim(), Row(2).Trim(), Row(3).Trim(), Row(4).Trim() });
            Assert.Equal(1, ((IScreenOperations)screen).PG);
            Assert.Equal(3, ((IScreenOperations)screen).QG);
        }

        [Fact]
        public void SgrSetsSixteenAnd256ColoursAndInverseSwapsThem()
        {
            // With 7 set, the cell holds the pair swapped: 32 gives back colour 2 and fore colour
            // 0. ESC[27m swaps them back for d.
            Feed("\u001b[1;31;44ma\u001b[38;5;200;48;5;17mb\u001b[0;7;32mc\u001b[27md");
            Assert.Equal(1, Cell(0, 0).ForeColor);
            Assert.Equal(4, Cell(0, 0).BackColor);
            Assert.True(Cell(0, 0).Bold);
            Assert.Equal(200, Cell(1, 0).ForeColor);
            Assert.Equal(17, Cell(1, 0).BackColor);
            Assert.Equal(0, Cell(2, 0).ForeColor);
            Assert.Equal(2, Cell(2, 0).BackColor);
            Assert.False(Cell(2, 0).Bold);
            Assert.Equal(2, Cell(3, 0).ForeColor);
            Assert.Equal(0, Cell(3, 0).BackColor);
        }

        [Fact]
        public void AlternateBufferIsClearedAndLeftWithTheCursorRestored()
        {
            Feed("main\u001b[?1049h\u001b[Halt");
            Assert.Equal(ScreenBufferMode.B, ((IScreenOperations)screen).BG);
            Assert.Equal("alt       ", Row(0));
            // The cursor comes back to where it was after "main", so "!" lands at column 4.
            Feed("\u001b[?1049l!");
            Assert.Equal(ScreenBufferMode.A, ((IScreenOperations)screen).BG);
            Assert.Equal("main!     ", Row(0));
        }

        [Fact]
        public void DecSpecialGraphicsDrawsBoxCharactersUntilAsciiIsSelected()
        {
            // SO and SI select G1 and G0. G1 still holds ASCII here, so both q after ESC(B stay q.
            // ESC)0 then puts the box set in G1, which gives one box character and one plain x.
            Feed("\u001b(0lqk\u001b(Bq\u000e\u000fq");
            Assert.Equal("\u250c\u2500\u2510qq", Row(0).Substring(0, 5));
            Feed("\u001b)0\u000ex\u000fx");
            Assert.Equal("\u2502x", Row(0).Substring(5, 2));
        }

        [Fact]
        public void StatusAndCursorReportsAreWrittenToTheReplyChannel()
        {
            // Replies come in request order. The cursor report is 1-based, as in the ESC[2;3H
            // before it.
            Feed("\u001b[2;3H\u001b[6n\u001b[5n\u001b[c");
            Assert.Equal("\u001b[2;3R\u001b[0n\u001b[?1;2c", host.Replies.ToString());
        }

        [Fact]
        public void SequenceSplitAcrossFeedsIsHeldUntilComplete()
        {
            // The feed ends inside a sequence, so nothing after "ab" may be drawn yet. The OSC
            // title ended by BEL below draws nothing, so c lands at column 6 and d at 7.
            Feed("ab\u001b[");
            Assert.True(parser.IE);
            Feed("1;7Hc\u001b]0;ti");
            Assert.True(parser.IE);
            Feed("tle\u0007d");
            Assert.False(parser.IE);
            Assert.Equal("ab    cd  ", Row(0));
        }
    }
}
