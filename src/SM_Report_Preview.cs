using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Shows a report site by site (image and fields), lets the user change the editable fields,
    /// and saves (as HTML with images) or prints it.
    /// </summary>
    public class SM_Report_Preview : Form
    {
        const int IMAGE_WIDTH = 680;

        SMR _report;
        TelnoZa _sa;
        Label _lReportFile;
        Panel _body;
        int _printSite;

        public SM_Report_Preview(SMR report, String reportFile, TelnoZa sa)
        {
            _report = report;
            _sa = sa;
            Text = report.Title;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(IMAGE_WIDTH + 60, 800);

            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            Button bSave = new Button { Text = "Save...", AutoSize = true };
            bSave.Click += save_click;
            Button bPrint = new Button { Text = "Print...", AutoSize = true };
            bPrint.Click += print_click;
            Button bClose = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
            _lReportFile = new Label { Text = reportFile, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            bar.Controls.AddRange(new Control[] { bSave, bPrint, bClose, _lReportFile });
            CancelButton = bClose;

            _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Controls.Add(_body);
            Controls.Add(bar);

            int y = 8;
            foreach (SMR_SITE site in report.Sites)
            {
                _body.Controls.Add(new Label { Text = site.Key + "    " + site.Date, Font = new Font(Font, FontStyle.Bold), Location = new Point(8, y), Size = new Size(IMAGE_WIDTH, 20) });
                y += 24;
                PictureBox picture = new PictureBox { Image = site.Image, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(8, y), Size = new Size(IMAGE_WIDTH, IMAGE_WIDTH * site.Image.Height / site.Image.Width) };
                _body.Controls.Add(picture);
                y += picture.Height + 6;
                foreach (SMR_ATTR attr in site.Fields)
                {
                    if (!attr.Enabled)
                    {
                        continue;
                    }
                    _body.Controls.Add(new Label { Text = attr.Name, Location = new Point(8, y + 3), Size = new Size(200, 20) });
                    TextBox value = new TextBox { Text = attr.Value, ReadOnly = !attr.Editable, Location = new Point(210, y), Width = IMAGE_WIDTH - 202 };
                    // The field keeps the last value its rules accept; leaving the box shows it.
                    value.TextChanged += (s, e) => attr.Value = value.Text;
                    value.Leave += (s, e) => value.Text = attr.Value;
                    _body.Controls.Add(value);
                    y += 26;
                }
                y += 20;
            }
        }

        void save_click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Select the folder for the report" };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                _lReportFile.Text = _report.createReport(dlg.SelectedPath);
                _sa.log("Report saved to " + _lReportFile.Text);
            }
        }

        void print_click(object sender, EventArgs e)
        {
            PrintDocument doc = new PrintDocument { DocumentName = _report.Title };
            doc.BeginPrint += (s, ev) => _printSite = 0;
            doc.PrintPage += printPage;
            PrintDialog dlg = new PrintDialog { Document = doc, UseEXDialog = true };
            try
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    doc.Print();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// One site per page, the title above the first.
        /// </summary>
        void printPage(object sender, PrintPageEventArgs e)
        {
            Rectangle area = e.MarginBounds;
            float y = area.Top;
            using (Font title = new Font(FontFamily.GenericSansSerif, 16, FontStyle.Bold))
            using (Font bold = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold))
            using (Font text = new Font(FontFamily.GenericSansSerif, 10))
            {
                if (_printSite == 0)
                {
                    e.Graphics.DrawString(_report.Title, title, Brushes.Black, area.Left, y);
                    y += title.GetHeight(e.Graphics) * 2;
                }
                if (_printSite < _report.Sites.Count)
                {
                    SMR_SITE site = _report.Sites[_printSite];
                    e.Graphics.DrawString(site.Key + "    " + site.Date, bold, Brushes.Black, area.Left, y);
                    y += bold.GetHeight(e.Graphics) * 1.5f;
                    float height = (float)area.Width * site.Image.Height / site.Image.Width;
                    e.Graphics.DrawImage(site.Image, area.Left, y, area.Width, height);
                    y += height + text.GetHeight(e.Graphics);
                    foreach (SMR_ATTR attr in site.Fields)
                    {
                        if (attr.Enabled)
                        {
                            e.Graphics.DrawString(attr.Name, bold, Brushes.Black, area.Left, y);
                            e.Graphics.DrawString(attr.Value, text, Brushes.Black, area.Left + area.Width / 3, y);
                            y += bold.GetHeight(e.Graphics) * 1.3f;
                        }
                    }
                }
            }
            _printSite++;
            e.HasMorePages = _printSite < _report.Sites.Count;
        }
    }
}
