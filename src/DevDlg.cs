using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Developer dialog, opened modeless by the hidden developer button: opens the event log,
    /// sends a typed command to the device and logs its reply, and starts a device screen capture.
    /// </summary>
    public class DevDlg : Form
    {
        TelnoZa SA;
        TextBox _tbCmd;

        public DevDlg(SA_Display display, TelnoZa sa, SAMainWnd mainWnd)
        {
            SA = sa;
            Owner = mainWnd;
            Text = "Developer";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(330, 100);

            Button bLog = new Button { Name = "_bLog", Text = "Event log", Location = new Point(10, 10), Size = new Size(150, 25) };
            bLog.Click += openLog;
            Button bCapture = new Button { Name = "_bCapture", Text = "Screen capture", Location = new Point(170, 10), Size = new Size(150, 25) };
            bCapture.Click += (s, e) => SA.printScreen();
            _tbCmd = new TextBox { Name = "_tbCmd", Location = new Point(10, 55), Size = new Size(230, 25) };
            Button bSend = new Button { Name = "_bSend", Text = "Send", Location = new Point(250, 53), Size = new Size(70, 25) };
            bSend.Click += send;
            Controls.AddRange(new Control[] { bLog, bCapture, _tbCmd, bSend });
            AcceptButton = bSend;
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

        void send(object sender, EventArgs e)
        {
            string cmd = _tbCmd.Text.Trim();
            if (cmd.Length == 0)
                return;
            Thread t = new Thread(() => sendCmd(cmd));
            t.IsBackground = true;
            t.Start();
        }

        // Sends the command and logs what comes back, read the way detect reads the "ver" reply.
        // While sweeps run the reader thread may take the reply instead.
        void sendCmd(string cmd)
        {
            try
            {
                SA.log("DEV CMD : " + cmd);
                if (SA.UseServer)
                    SA.server.answerString = "";
                if (!SA.sendCmd(cmd + "\r\n"))
                {
                    SA.log("DEV CMD : send failed");
                    return;
                }
                string reply = "";
                if (SA.UseServer)
                {
                    SA.server.readUntil(SA.server.Prompt, 5000, 250);
                    reply = SA.server.answerString;
                    SA.server.answerString = "";
                }
                else if (SA.Port != null && SA.Port.IsOpen)
                {
                    Thread.Sleep(500);
                    reply = SA.Port.ReadExisting();
                }
                SA.log("DEV REPLY : " + reply);
            }
            catch (Exception ex)
            {
                SA.log("DEV CMD error : " + ex.Message);
            }
        }
    }
}
