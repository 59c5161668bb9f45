using System;
using System.Drawing;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Developer dialog, opened modeless by the hidden developer button: opens the event log and
    /// starts a device screen capture.
    /// </summary>
    public class DevDlg : Form
    {
        TelnoZa SA;

        public DevDlg(SA_Display display, TelnoZa sa, SAMainWnd mainWnd)
        {
            SA = sa;
            Owner = mainWnd;
            Text = "Developer";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(330, 45);

            Button bLog = new Button { Name = "_bLog", Text = "Event log", Location = new Point(10, 10), Size = new Size(150, 25) };
            bLog.Click += openLog;
            Button bCapture = new Button { Name = "_bCapture", Text = "Screen capture", Location = new Point(170, 10), Size = new Size(150, 25) };
            bCapture.Click += (s, e) => SA.printScreen();
            Controls.AddRange(new Control[] { bLog, bCapture });
        }

        void openLog(object sender, EventArgs e)
        {
            if (TelnoZa.LOG_FORM != null)
            {
                TelnoZa.LOG_FORM.Activate();
                return;
            }
            EventLogForm logForm = new EventLogForm();
            logForm.Show();
            // Set once the window exists, so lines from other threads can be marshalled to it.
            TelnoZa.LOG_FORM = logForm;
        }
    }
}
