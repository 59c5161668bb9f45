using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Event log window. While it is open TelnoZa.LOG_FORM holds it and every log line is appended
    /// here; closing it clears LOG_FORM.
    /// </summary>
    public class EventLogForm : Form
    {
        TextBox _tbLog;
        List<string> _pending = new List<string>();
        Timer _timer = new Timer();

        public EventLogForm()
        {
            Text = AppRes.AppName + " - Event Log";
            ClientSize = new Size(700, 400);
            _tbLog = new TextBox { Name = "_tbLog", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
            Controls.Add(_tbLog);
            // Lines come from any thread, often many per second; the UI thread adds them in batches.
            _timer.Interval = 200;
            _timer.Tick += (s, e) => flush();
            _timer.Start();
            FormClosing += (s, e) => { TelnoZa.LOG_FORM = null; _timer.Stop(); };
        }

        /// <summary>
        /// Queues a line for the window; callable from any thread.
        /// </summary>
        public void addLine(string line)
        {
            lock (_pending)
                _pending.Add(line);
        }

        void flush()
        {
            string text;
            lock (_pending)
            {
                if (_pending.Count == 0)
                    return;
                text = String.Join("\r\n", _pending) + "\r\n";
                _pending.Clear();
            }
            _tbLog.AppendText(text);
        }
    }
}
