/*
 * Collects scan settings and shows a scan's report. StartScan copies every control's value on the
 * UI thread before the worker starts, because the worker must not touch the controls. Scan stays
 * disabled until scanDevice calls its completion callback, which re-enables it through Post.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DeviceTester
{
    /// <summary>
    /// The main window: one control per DeviceScanner.scanDevice parameter, a Scan button and the
    /// report box. The scan runs on a worker thread and prints into the box through BeginInvoke.
    /// </summary>
    class DeviceTesterForm : Form
    {
        private readonly TextBox host = new TextBox();
        private readonly CheckBox skipPing = new CheckBox { Text = "Skip ping", AutoSize = true };
        private readonly ComboBox snmpVersion = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox snmpAuthentication = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox snmpPrivacy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox snmpCommunity = new TextBox();
        private readonly TextBox snmpPass = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox snmpPrivPass = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox sshLogin = new TextBox();
        private readonly TextBox sshPass = new TextBox { UseSystemPasswordChar = true };
        private readonly NumericUpDown sshPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 22 };
        private readonly NumericUpDown sipPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 5060 };
        private readonly NumericUpDown timeout = new NumericUpDown { Minimum = 100, Maximum = 600000, Increment = 500, Value = 3000 };
        private readonly Button scan = new Button { Text = "Scan", AutoSize = true };
        private readonly TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };

        public DeviceTesterForm(string hostname)
        {
            Text = "DeviceTester";
            ClientSize = new Size(760, 600);

            snmpVersion.Items.AddRange(new object[] { "1", "2", "3" });
            // Index 1 selects version 2, because StartScan sends SelectedIndex + 1.
            snmpVersion.SelectedIndex = 1;
            // The item index is the nibble of the flags byte that SnmpV3Provider reads.
            snmpAuthentication.Items.AddRange(new object[] { "None", "MD5", "SHA1" });
            snmpAuthentication.SelectedIndex = 0;
            // Privacy indices 0 to 5 fit in the high nibble that StartScan builds.
            snmpPrivacy.Items.AddRange(new object[] { "None", "DES", "AES128", "AES192", "AES256", "3DES" });
            snmpPrivacy.SelectedIndex = 0;
            host.Text = hostname ?? "";

            // Four columns hold two label-control pairs per row, so the fourteen AddField calls
            // give seven rows.
            var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4 };
            AddField(fields, "Host", host);
            // An empty label keeps the check box in a control column, so later pairs stay aligned.
            AddField(fields, "", skipPing);
            AddField(fields, "SNMP version", snmpVersion);
            AddField(fields, "SNMP community / user", snmpCommunity);
            AddField(fields, "SNMP authentication", snmpAuthentication);
            AddField(fields, "SNMP password", snmpPass);
            AddField(fields, "SNMP privacy", snmpPrivacy);
            AddField(fields, "SNMP privacy password", snmpPrivPass);
            AddField(fields, "SSH login", sshLogin);
            AddField(fields, "SSH password", sshPass);
            AddField(fields, "SSH port", sshPort);
            AddField(fields, "SIP port", sipPort);
            AddField(fields, "Timeout (ms)", timeout);
            AddField(fields, "", scan);

            scan.Click += (sender, e) => StartScan();
            AcceptButton = scan;
            // The report box is added first so that the Top-docked panel is laid out before it,
            // and the Fill-docked box takes only the space left below.
            Controls.Add(output);
            Controls.Add(fields);
        }

        private static void AddField(TableLayoutPanel panel, string label, Control control)
        {
            control.Dock = DockStyle.Fill;
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(control);
        }

        private void StartScan()
        {
            // Scan stays disabled until the worker's completion callback runs, so a second scan
            // can't start over the first.
            scan.Enabled = false;
            output.Clear();
            // A new scanner each time: a custom SSH port changes the scanner's own port table.
            var scanner = new DeviceScanner(Print);
            // All control values are copied here on the UI thread; the lambda below runs on the
            // worker and reads only these locals.
            string hostname = host.Text.Trim(), community = snmpCommunity.Text, pass = snmpPass.Text, privPass = snmpPrivPass.Text;
            string login = sshLogin.Text, password = sshPass.Text;
            bool noPing = skipPing.Checked;
            byte version = (byte)(snmpVersion.SelectedIndex + 1);
            // The privacy index goes in the high nibble and the authentication index in the low
            // one: AES128 (2) with SHA1 (2) gives (2 << 4) | 2 = 0x22.
            byte flags = (byte)((snmpPrivacy.SelectedIndex << 4) | snmpAuthentication.SelectedIndex);
            int ssh = (int)sshPort.Value, sip = (int)sipPort.Value, ms = (int)timeout.Value;
            // A background thread does not keep the process alive once the window is closed.
            new Thread(() => scanner.scanDevice(hostname, noPing, version, flags, community, pass, privPass, login, password, ssh, sip, ms,
                () => Post(() => scan.Enabled = true))) { IsBackground = true }.Start();
        }

        private void Print(string text, int indent = 0)
        {
            // Each line, including the last, gets indent tabs: indent 1 and "a\nb" append tab a,
            // newline, tab b, newline.
            string tabs = new string('\t', indent);
            // Both CR LF and bare LF split the text, so line endings from any source come out as
            // the platform's newline.
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            Post(() => output.AppendText(tabs + string.Join(Environment.NewLine + tabs, lines) + Environment.NewLine));
        }

        private void Post(Action action)
        {
            try
            {
                // BeginInvoke queues the action on the UI thread and returns without waiting, so
                // the worker is never blocked by the window.
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The window was closed while the scan still ran: the rest of the report goes nowhere.
            }
        }
    }
}
