using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Lists the firmware files found on the device and starts the upgrade with the chosen one.
    /// </summary>
    public class FWUpgradeDialog : Form
    {
        private TelnoZa SA;
        private ListBox _lbFiles = new ListBox();
        private Button _bUpgrade = new Button();

        public FWUpgradeDialog(List<string> fwFiles, TelnoZa sa)
        {
            SA = sa;
            Text = AppRes.DeviceName + " Firmware Upgrade";
            Icon = AppRes.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 260);

            Label lInfo = new Label() { Text = "Firmware files on the device:", Location = new Point(10, 10), AutoSize = true };
            _lbFiles.SetBounds(10, 32, 300, 175);
            _lbFiles.Items.AddRange(fwFiles.ToArray());
            _lbFiles.SelectedIndexChanged += delegate { _bUpgrade.Enabled = _lbFiles.SelectedIndex >= 0; };
            _lbFiles.DoubleClick += delegate { upgrade(); };
            if (fwFiles.Count > 0)
                _lbFiles.SelectedIndex = fwFiles.Count - 1;

            _bUpgrade.Text = "Upgrade";
            _bUpgrade.SetBounds(130, 220, 85, 28);
            _bUpgrade.Enabled = _lbFiles.SelectedIndex >= 0;
            _bUpgrade.Click += delegate { upgrade(); };
            Button bCancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // The caller shows "FIRMWARE UPGRADE IN PROGRESS" before opening the dialog.
            bCancel.Click += delegate { SA.SAError = ""; };
            bCancel.SetBounds(225, 220, 85, 28);
            AcceptButton = _bUpgrade;
            CancelButton = bCancel;

            Controls.AddRange(new Control[] { lInfo, _lbFiles, _bUpgrade, bCancel });
        }

        /// <summary>The file chosen in the list, null when none.</summary>
        public string SelectedFile
        {
            get { return _lbFiles.SelectedItem as string; }
        }

        /// <summary>
        /// Sends the upgrade command for the chosen file; the device then restarts on its own.
        /// </summary>
        public void upgrade()
        {
            if (SelectedFile == null)
                return;
            Cursor = Cursors.WaitCursor;
            SA.startUpgrade(SelectedFile);
            Cursor = Cursors.Default;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
