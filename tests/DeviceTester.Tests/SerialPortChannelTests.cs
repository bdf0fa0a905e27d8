using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Rebex.TerminalEmulation;
using Xunit;

namespace DeviceTester.Tests
{
    // A pty made by socat stands in for the serial line; the run preloads stubs/ptyserial (README,
    // "Serial line on a pty"), which gives the pty the modem lines Mono's SerialPort sets.
    public class SerialPortChannelTests
    {
        [Fact]
        public void ScriptingOverPtyRunsShellCommand()
        {
            string link = Path.Combine(Path.GetTempPath(), "dt-serial-" + Guid.NewGuid().ToString("N"));
            using (Process socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + link + ",raw,echo=0 exec:/bin/sh,pty,stderr,setsid") { UseShellExecute = false }))
            {
                try
                {
                    for (int i = 0; i < 100 && !File.Exists(link); i++)
                        Thread.Sleep(100);
                    var channel = new SerialPortChannel(link, 9600) { Timeout = 10000 };
                    Scripting scripting = channel.StartScripting();
                    scripting.Timeout = 10000;
                    scripting.SendCommand("echo serial-ok");
                    // the line that starts with the text is the shell's answer; the pty's echo starts with the prompt or "echo"
                    string read = scripting.ReadUntil(ScriptEvent.FromRegex(new Regex("^serial-ok", RegexOptions.Multiline)));
                    Assert.EndsWith("\nserial-ok", read);
                    scripting.Close();
                    Assert.False(channel.Port.IsOpen);
                }
                finally
                {
                    socat.Kill();
                    File.Delete(link);
                }
            }
        }

        [Fact]
        public void MissingPortFailsToStart()
        {
            var channel = new SerialPortChannel("/dev/dt-no-such-serial-port", 9600);
            var ex = Assert.Throws<IOException>(() => channel.StartScripting());
            Assert.Equal("No such file or directory", ex.Message);
            Assert.False(channel.Port.IsOpen);
        }
    }
}
