/*
 * The driver's settings dialog: the serial port (a drop-down of the ports this machine lists, which
 * also takes a typed name) and its baud rate, and the behaviour switches TraceEnabled,
 * SendSiteTimeOnConnect and LaunchControlPanelOnConnect. It opens with the values DriverSettings
 * holds after Load; OK puts the values into DriverSettings and saves them to the Profile, and
 * Cancel changes nothing. The few controls are built in code.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace BELLELIX.Ascom.Telescope
{
    public sealed class SetupDialogForm : Form
    {
        internal readonly ComboBox _comPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 200 };
        internal readonly ComboBox _baudRate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 200 };
        internal readonly CheckBox _traceEnabled = new CheckBox { Text = "Trace log", AutoSize = true };
        internal readonly CheckBox _sendSiteTimeOnConnect = new CheckBox { Text = "Send site and time on connect", AutoSize = true };
        internal readonly CheckBox _launchControlPanelOnConnect = new CheckBox { Text = "Launch control panel on connect", AutoSize = true };
        internal readonly Button _ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        internal readonly Button _cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

        public SetupDialogForm()
        {
            try
            {
                DriverSettings.Load();
            }
            catch
            {
            }

            Text = "MX-HD Telescope Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            try
            {
                _comPort.Items.AddRange(SerialPort.GetPortNames());
            }
            catch
            {
            }
            _comPort.Text = DriverSettings.ComPort;
            _baudRate.Items.AddRange(new object[] { "4800", "9600", "19200", "38400", "57600", "115200" });
            _baudRate.Text = DriverSettings.BaudRate.ToString();
            _traceEnabled.Checked = DriverSettings.TraceEnabled;
            _sendSiteTimeOnConnect.Checked = DriverSettings.SendSiteTimeOnConnect;
            _launchControlPanelOnConnect.Checked = DriverSettings.LaunchControlPanelOnConnect;

            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
            layout.Controls.Add(new Label { Text = "Serial port", AutoSize = true });
            layout.Controls.Add(_comPort);
            layout.Controls.Add(new Label { Text = "Baud rate", AutoSize = true });
            layout.Controls.Add(_baudRate);
            layout.Controls.Add(_traceEnabled);
            layout.SetColumnSpan(_traceEnabled, 2);
            layout.Controls.Add(_sendSiteTimeOnConnect);
            layout.SetColumnSpan(_sendSiteTimeOnConnect, 2);
            layout.Controls.Add(_launchControlPanelOnConnect);
            layout.SetColumnSpan(_launchControlPanelOnConnect, 2);
            layout.Controls.Add(_ok);
            layout.Controls.Add(_cancel);
            Controls.Add(layout);

            AcceptButton = _ok;
            CancelButton = _cancel;
            _ok.Click += OnOk;
        }

        /// <summary>
        /// A baud rate that does not parse keeps the stored one.
        /// </summary>
        private void OnOk(object sender, EventArgs e)
        {
            DriverSettings.ComPort = _comPort.Text.Trim();
            int baudRate;
            if (int.TryParse(_baudRate.Text.Trim(), out baudRate) && baudRate > 0)
            {
                DriverSettings.BaudRate = baudRate;
            }
            DriverSettings.TraceEnabled = _traceEnabled.Checked;
            DriverSettings.SendSiteTimeOnConnect = _sendSiteTimeOnConnect.Checked;
            DriverSettings.LaunchControlPanelOnConnect = _launchControlPanelOnConnect.Checked;
            DriverSettings.Save();
            Close();
        }
    }
}
