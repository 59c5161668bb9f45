using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using SimpleSettings;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Options dialog (SYSTEM - OPTIONS): shows the firmware version and edits the connection,
    /// display and saving settings. Nothing is written until Save; the caller reads saved and then
    /// decides whether to reconnect.
    /// </summary>
    public class SettingsWindow : Form
    {
        public bool saved = false;

        // The colours AppSettings accepts when it reads them back, in its own order.
        static readonly string[] ColorNames = { "Gray", "Dark", "Red", "Yellow", "Lime", "Green", "Blue", "Purple" };
        static readonly Color[] Colors = { Color.FromArgb(255, 169, 170, 173), Color.FromArgb(255, 31, 31, 31), Color.FromArgb(255, 192, 0, 0), Color.FromArgb(255, 255, 234, 1), Color.FromArgb(255, 132, 190, 8), Color.FromArgb(255, 0, 190, 0), Color.FromArgb(255, 0, 0, 170), Color.FromArgb(255, 140, 0, 170) };
        // Presets as indexes into Colors: background, max hold, min hold, trace, mask. "Default" is
        // AppSettings' own defaults; "Custom" keeps the colours picked one by one.
        static readonly string[] PresetNames = { "Default", "Custom" };
        static readonly int[][] Presets = { new int[] { 1, 6, 2, 3, 7 } };

        SA_Display _display;
        RadioButton _rbSerial, _rbServer;
        ComboBox _cbPort, _cbServerType, _cbPreset;
        ComboBox[] _cbColors = new ComboBox[5];
        CheckBox _chAutoDetect, _chSweepPosition, _chQuickSave;
        TextBox _tbAddress, _tbUser, _tbPassword;
        NumericUpDown _nTelnetPort;
        bool _applyingPreset = false;
        int _y;

        public SettingsWindow(SA_Display display, string version)
        {
            _display = display;
            Text = "Options";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(840, 380);

            Label lVersion = new Label { Name = "_lVersion", Text = "Firmware version: " + version, Location = new Point(10, 10), AutoSize = true };
            Controls.Add(lVersion);

            GroupBox gConn = group("Connection", 10);
            _rbSerial = new RadioButton { Name = "_rbSerial", Text = "Serial", Location = new Point(10, 20), Width = 80 };
            _rbServer = new RadioButton { Name = "_rbServer", Text = "Server", Location = new Point(135, 20), Width = 80 };
            gConn.Controls.Add(_rbSerial);
            gConn.Controls.Add(_rbServer);
            _y = 50;
            _cbPort = row(gConn, "Port", new ComboBox { Name = "_cbPort", DropDownStyle = ComboBoxStyle.DropDownList });
            _cbPort.Items.AddRange(SerialPort.GetPortNames());
            _cbPort.SelectedItem = AppSettings.Port;
            _chAutoDetect = row(gConn, "", new CheckBox { Name = "_chAutoDetect", Text = "Auto detect port", Checked = AppSettings.AutoDetect });
            _tbAddress = row(gConn, "Server address", new TextBox { Name = "_tbAddress", Text = AppSettings.SCServerAddress });
            _tbUser = row(gConn, "Username", new TextBox { Name = "_tbUser", Text = AppSettings.SCServerUsername });
            _tbPassword = row(gConn, "Password", new TextBox { Name = "_tbPassword", Text = AppSettings.SCServerPassword, PasswordChar = '*' });
            _cbServerType = row(gConn, "Server type", new ComboBox { Name = "_cbServerType", DropDownStyle = ComboBoxStyle.DropDownList });
            _cbServerType.Items.AddRange(Enum.GetNames(typeof(COMServerType)));
            _cbServerType.SelectedItem = AppSettings.RemoteServerType;
            _nTelnetPort = row(gConn, "Telnet port", new NumericUpDown { Name = "_nTelnetPort", Minimum = 1, Maximum = 65535 });
            _nTelnetPort.Value = AppSettings.TelnetPort;
            if (AppSettings.ActiveConnection == 1)
                _rbServer.Checked = true;
            else
                _rbSerial.Checked = true;

            GroupBox gDisplay = group("Display", 285);
            _y = 20;
            _cbPreset = row(gDisplay, "Style preset", new ComboBox { Name = "_cbPreset", DropDownStyle = ComboBoxStyle.DropDownList });
            _cbPreset.Items.AddRange(PresetNames);
            string[] colorLabels = { "Background", "Max hold", "Min hold", "Trace", "Mask" };
            Color[] current = { AppSettings.BackgroundColor, AppSettings.MaxHoldColor, AppSettings.MinHoldColor, AppSettings.TraceColor, AppSettings.MaskColor };
            for (int i = 0; i < 5; i++)
            {
                _cbColors[i] = row(gDisplay, colorLabels[i], new ComboBox { Name = "_cbColor" + colorLabels[i].Replace(" ", ""), DropDownStyle = ComboBoxStyle.DropDownList });
                _cbColors[i].Items.AddRange(ColorNames);
                _cbColors[i].SelectedIndex = Array.FindIndex(Colors, c => c.ToArgb() == current[i].ToArgb());
                _cbColors[i].SelectedIndexChanged += colorChanged;
            }
            _cbPreset.SelectedIndex = Math.Max(0, Array.IndexOf(PresetNames, AppSettings.StylePreset));
            _cbPreset.SelectedIndexChanged += presetChanged;
            _chSweepPosition = row(gDisplay, "", new CheckBox { Name = "_chSweepPosition", Text = "Show sweep position", Checked = AppSettings.ShowSweepPosition });

            GroupBox gSave = group("Saving", 560);
            _y = 20;
            _chQuickSave = row(gSave, "", new CheckBox { Name = "_chQuickSave", Text = "Quick save (no dialog)", Checked = AppSettings.QuickSave });

            Button bSave = new Button { Name = "_bSave", Text = "Save", Location = new Point(660, 345), Size = new Size(80, 25) };
            bSave.Click += save;
            Button bCancel = new Button { Name = "_bCancel", Text = "Cancel", Location = new Point(750, 345), Size = new Size(80, 25), DialogResult = DialogResult.Cancel };
            Controls.Add(bSave);
            Controls.Add(bCancel);
            AcceptButton = bSave;
            CancelButton = bCancel;
        }

        GroupBox group(string text, int x)
        {
            GroupBox g = new GroupBox { Text = text, Location = new Point(x, 35), Size = new Size(270, 300) };
            Controls.Add(g);
            return g;
        }

        // Adds a labelled control as the next row of a group.
        T row<T>(GroupBox g, string label, T c) where T : Control
        {
            if (label != "")
                g.Controls.Add(new Label { Text = label, Location = new Point(10, _y + 3), Size = new Size(120, 20) });
            c.Location = new Point(label != "" ? 135 : 10, _y);
            c.Width = label != "" ? 125 : 250;
            g.Controls.Add(c);
            _y += 28;
            return c;
        }

        void presetChanged(object sender, EventArgs e)
        {
            if (_cbPreset.SelectedIndex >= Presets.Length)
                return;
            _applyingPreset = true;
            for (int i = 0; i < 5; i++)
                _cbColors[i].SelectedIndex = Presets[_cbPreset.SelectedIndex][i];
            _applyingPreset = false;
        }

        void colorChanged(object sender, EventArgs e)
        {
            if (!_applyingPreset && _cbPreset.SelectedIndex >= 0)
                _cbPreset.SelectedIndex = Array.IndexOf(PresetNames, "Custom");
        }

        void save(object sender, EventArgs e)
        {
            AppSettings.ActiveConnection = _rbServer.Checked ? 1 : 0;
            // With no port listed the stored one is kept.
            if (_cbPort.SelectedItem != null)
                AppSettings.Port = (string)_cbPort.SelectedItem;
            AppSettings.AutoDetect = _chAutoDetect.Checked;
            AppSettings.SCServerAddress = _tbAddress.Text.Trim();
            AppSettings.SCServerUsername = _tbUser.Text;
            AppSettings.SCServerPassword = _tbPassword.Text;
            AppSettings.RemoteServerType = (string)_cbServerType.SelectedItem;
            AppSettings.TelnetPort = (int)_nTelnetPort.Value;

            AppSettings.StylePreset = (string)_cbPreset.SelectedItem;
            AppSettings.BackgroundColor = Colors[_cbColors[0].SelectedIndex];
            AppSettings.MaxHoldColor = Colors[_cbColors[1].SelectedIndex];
            AppSettings.MinHoldColor = Colors[_cbColors[2].SelectedIndex];
            AppSettings.TraceColor = Colors[_cbColors[3].SelectedIndex];
            AppSettings.MaskColor = Colors[_cbColors[4].SelectedIndex];
            AppSettings.ShowSweepPosition = _chSweepPosition.Checked;

            AppSettings.QuickSave = _chQuickSave.Checked;

            AppSettings.Save();
            // The display keeps pens made from the settings; the live display uses the dark style.
            _display.setPensAndBrushes(SpectrumStyle.Dark);
            saved = true;
            DialogResult = DialogResult.OK;
        }
    }
}
