using System;
using System.Drawing;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Modal progress dialog: closes itself with OK once the progress reaches the maximum; the
    /// Cancel button closes it with Cancel.
    /// </summary>
    public class SAProgressBar : Form
    {
        private ProgressBar _bar;
        private bool _done = false;

        public SAProgressBar(int max)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            Text = AppRes.AppName;
            BackColor = Color.FromArgb(30, 30, 30);
            ClientSize = new Size(360, 80);

            _bar = new ProgressBar();
            _bar.Location = new Point(12, 12);
            _bar.Size = new Size(336, 23);
            _bar.Maximum = Math.Max(1, max);
            Controls.Add(_bar);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.ForeColor = Color.White;
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.Location = new Point(273, 45);
            cancel.Size = new Size(75, 26);
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            CancelButton = cancel;

            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += closeWhenDone;
            timer.Start();
            Disposed += delegate { timer.Dispose(); };
        }

        public void setProgress(int value)
        {
            _bar.Value = Math.Max(0, Math.Min(_bar.Maximum, value));
            if (value >= _bar.Maximum)
                _done = true;
        }

        // The dialog closes from its own message loop, so also when the work ends before it shows.
        private void closeWhenDone(object sender, EventArgs e)
        {
            if (_done && Visible)
                DialogResult = DialogResult.OK;
        }
    }
}
