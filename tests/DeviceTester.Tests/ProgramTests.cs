using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DeviceTester.Tests
{
    /// <summary>
    /// Starts the program (Program.Main in its own AppDomain, so the entry assembly is the program),
    /// fills the form, presses Scan and reads the report from the output box. Uses the sshd and
    /// snmpd that .ci/run starts; see "Test servers" in README.md.
    /// </summary>
    public class ProgramTests
    {

        [Fact]
        public void FormScansLocalhostEndToEnd()
        {
            string report;
            // Port 0 lets the system pick a free port, which is then typed into the form as the
            // SIP port.
            using (var sip = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // a SIP device that allows two methods: the report shows each on a line of its own
                var answer = Task.Factory.StartNew(() =>
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    sip.Receive(ref from);
                    var reply = Encoding.ASCII.GetBytes("SIP/2.0 200 OK\r\nAllow: INVITE\r\nAllow: BYE\r\n\r\n");
                    sip.Send(reply, reply.Length, from);
                }, TaskCreationOptions.LongRunning);
                report = RunProgram(TestSettings.SshHost, ((IPEndPoint)sip.Client.LocalEndPoint).Port);
            }
            // The report's first line ends with the program's version.
            string firstLine = report.Substring(0, report.IndexOf(Environment.NewLine));
            Assert.EndsWith(" DeviceTester " + typeof(DeviceScanner).Assembly.GetName().Version, firstLine);
            Assert.Contains("\tPing ok.", report);
            Assert.Contains("\t\t" + TestSettings.SshPort.ToString() + " (SSH)", report.Substring(report.IndexOf("Open ports:")));
            Assert.Contains("\t\t23 (Telnet)", report.Substring(report.IndexOf("Closed ports:")));
            Assert.Contains("\tSSH server: SSH-2.0-OpenSSH", report);
            Assert.Contains("\tHostname: " + Environment.MachineName, report);
            // "Hostname: " appears more than once; this one must come after the SNMP heading.
            Assert.Contains("\tHostname: ", report.Substring(report.IndexOf("Scanning SNMP..")));
            Assert.Contains(string.Join(Environment.NewLine, "\tAllow:", "\t\tINVITE", "\t\tBYE"), report);
            Assert.EndsWith("Done." + Environment.NewLine, report);
        }

        [Fact]
        public void ScanStopsWhenThePingFails()
        {
            // A .invalid name never resolves, so the SIP port is never reached.
            string report = RunProgram("no-such-host.invalid", 5060);
            Assert.EndsWith("Ping failed, stopping scan." + Environment.NewLine + "Done." + Environment.NewLine, report);
        }

        static string RunProgram(string host, int sipPort)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // A separate domain makes DeviceTester.exe the entry assembly and can be unloaded
            // afterward.
            AppDomain domain = AppDomain.CreateDomain("DeviceTester", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                var program = new Thread(() => domain.ExecuteAssembly(Path.Combine(folder, "DeviceTester.exe"), new string[0]));
                // Windows Forms needs an STA thread.
                program.SetApartmentState(ApartmentState.STA);
                program.Start();
                // This must be set before DoCallBack, because DriveForm reads the settings first.
                domain.SetData("settings", new[] { host, TestSettings.SshUser, TestSettings.SshPassword, TestSettings.SshPort.ToString(), TestSettings.SnmpCommunity, sipPort.ToString() });
                // DriveForm runs on this thread in the program's domain. It returns once the
                // report is read and the form is closed.
                domain.DoCallBack(DriveForm);
                // Closing the form lets Main return, which ends the thread.
                Assert.True(program.Join(TimeSpan.FromSeconds(30)));
                return (string)domain.GetData("report");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Runs inside the program's AppDomain.</summary>
        static void DriveForm()
        {
            var settings = (string[])AppDomain.CurrentDomain.GetData("settings");
            Form form = null;
            // Up to 300 × 100 ms = 30 s is spent waiting for the form to open.
            for (int i = 0; i < 300 && form == null; i++)
            {
                Thread.Sleep(100);
                if (Application.OpenForms.Count > 0)
                    form = Application.OpenForms[0];
            }
            // Controls are found by private field name, so renaming a field in the form breaks
            // this test.
            Func<string, Control> control = name => (Control)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // Controls may only be touched on the form's UI thread.
            form.Invoke((Action)(() =>
            {
                control("host").Text = settings[0];
                control("sshLogin").Text = settings[1];
                control("sshPass").Text = settings[2];
                ((NumericUpDown)control("sshPort")).Value = int.Parse(settings[3]);
                control("snmpCommunity").Text = settings[4];
                ((NumericUpDown)control("sipPort")).Value = int.Parse(settings[5]);
                ((NumericUpDown)control("timeout")).Value = 2000;
                ((Button)control("scan")).PerformClick();
            }));
            string report = "";
            // The report is polled for up to 1800 × 100 ms = 180 s until "Done." shows.
            for (int i = 0; i < 1800 && !report.Contains("Done."); i++)
            {
                Thread.Sleep(100);
                report = (string)form.Invoke((Func<string>)(() => control("output").Text));
            }
            AppDomain.CurrentDomain.SetData("report", report);
            form.Invoke((Action)form.Close);
        }
    }
}
