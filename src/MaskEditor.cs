/*
 * Lets the user build a spectrum mask as a table of frequency/level pairs, load a saved one, save
 * it to a .mask file or make it the active mask. The grid is the only working copy: show fills it
 * from an SCRefLine, and buildMask reads it back, checking and sorting it, each time Save or Apply
 * is pressed. Both actions therefore share the same checks, and neither changes anything when a
 * row is invalid. The Relative box only relabels the columns and sets the flag on the built mask;
 * the numbers in the grid are never converted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Chooses a saved mask or edits its points, saves it as a .mask file and applies it with
    /// <see cref="TelnoZa.setMask(SCRefLine)"/>. Shown modeless.
    /// </summary>
    public class MaskEditor : Form
    {
        /// <summary>
        /// Filter string for the save dialog; the Save button also appends ".mask" to the suggested
        /// file name so that it matches this filter.
        /// </summary>
        public static string MASK_FILTER = "Spectrum mask (*.mask)|*.mask";

        /// <summary>
        /// Analyzer that receives the applied mask; it is also passed to SCRefLine.LoadRefLine when
        /// loading.
        /// </summary>
        private TelnoZa SA;
        private TextBox _tbName = new TextBox();
        private CheckBox _cbRelative = new CheckBox();
        private CheckBox _cbOverride = new CheckBox();
        private DataGridView _grid = new DataGridView();

        /// <summary>
        /// When current is not null it fills the fields; otherwise the grid starts empty and the
        /// name starts as "Mask".
        /// </summary>
        public MaskEditor(SCRefLine current, TelnoZa sa)
        {
            SA = sa;
            Text = "Spectrum Mask";
            Icon = AppRes.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(360, 410);

            Label lName = new Label() { Text = "Name", Location = new Point(10, 13), AutoSize = true };
            _tbName.SetBounds(80, 10, 270, 22);
            _cbRelative.Text = "Relative (offset from centre, level from placement)";
            _cbRelative.SetBounds(10, 38, 340, 22);
            // The headers follow the checkbox at once, so the units on screen always match the
            // flag that buildMask will store.
            _cbRelative.CheckedChanged += delegate { setHeaders(); };
            _cbOverride.Text = "Keep over masks stored in imported files";
            _cbOverride.SetBounds(10, 62, 340, 22);

            _grid.SetBounds(10, 90, 340, 270);
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersWidth = 30;
            // Both columns must exist before setHeaders runs, because it writes to both of them.
            _grid.Columns.Add("Freq", "");
            _grid.Columns.Add("Level", "");
            _grid.Columns[0].Width = 150;
            _grid.Columns[1].Width = 140;
            setHeaders();

            Button bLoad = makeButton("Load...", 10, 370);
            bLoad.Click += delegate
            {
                // A null result leaves the editor unchanged.
                SCRefLine line = SCRefLine.LoadRefLine(SA, null);
                if (line != null)
                    show(line);
            };
            Button bSave = makeButton("Save...", 95, 370);
            bSave.Click += delegate
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = MASK_FILTER;
                // The suggested name comes from the trimmed name box, so an empty box suggests
                // just ".mask".
                dlg.FileName = _tbName.Text.Trim() + ".mask";
                // The working folder is only a starting point and is skipped when it does not
                // exist.
                if (Directory.Exists(SAMainWnd.WORKING_DIR))
                    dlg.InitialDirectory = SAMainWnd.WORKING_DIR;
                if (dlg.ShowDialog() == DialogResult.OK)
                    saveTo(dlg.FileName);
            };
            Button bApply = makeButton("Apply", 180, 370);
            bApply.Click += delegate { apply(); };
            Button bClose = makeButton("Close", 265, 370);
            bClose.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { lName, _tbName, _cbRelative, _cbOverride, _grid, bLoad, bSave, bApply, bClose });

            if (current != null)
                show(current);
            else
                _tbName.Text = "Mask";
        }

        private Button makeButton(string text, int x, int y)
        {
            Button b = new Button() { Text = text };
            b.SetBounds(x, y, 85, 28);
            return b;
        }

        private void setHeaders()
        {
            _grid.Columns[0].HeaderText = _cbRelative.Checked ? "Offset (kHz)" : "Frequency (kHz)";
            _grid.Columns[1].HeaderText = _cbRelative.Checked ? "Level (dB)" : "Level (dBm)";
        }

        /// <summary>
        /// The caller sets StartPosition to Manual: the editor places itself left of the mouse
        /// (the menu button just clicked), inside the screen.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Puts the form's right edge 50 px left of the cursor, clamped into the working area:
            // with the cursor at X 1200 and Width 376 this gives 774, while the cursor at X 300
            // gives -126, which is clamped up to area.Left.
            int x = Math.Max(area.Left, Math.Min(Cursor.Position.X - Width - 50, area.Right - Width));
            // Centres the form vertically on the cursor, with the same clamping so that the bottom
            // stays on screen.
            int y = Math.Max(area.Top, Math.Min(Cursor.Position.Y - Height / 2, area.Bottom - Height));
            Location = new Point(x, y);
            // Location is set before base.OnLoad, so the form is already in place when the Load
            // handlers run.
            base.OnLoad(e);
        }

        private void show(SCRefLine line)
        {
            _tbName.Text = line.Name;
            _cbRelative.Checked = line.IsRelative;
            _cbOverride.Checked = line.OverrideEmbedded;
            // Existing rows are replaced, not merged with the loaded points.
            _grid.Rows.Clear();
            foreach (Point p in line.Points)
                _grid.Rows.Add(p.X.ToString(), p.Y.ToString());
        }

        /// <summary>
        /// The mask as edited, points sorted by frequency; null (after a message) when a row does
        /// not hold two whole numbers or fewer than two points are given.
        /// </summary>
        private SCRefLine buildMask()
        {
            List<Point> points = new List<Point>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // The blank row used for new entries is never part of the mask.
                if (row.IsNewRow)
                    continue;
                string f = Convert.ToString(row.Cells[0].Value).Trim();
                string l = Convert.ToString(row.Cells[1].Value).Trim();
                // Rows with both cells blank are skipped, so a cleared row can stay in the grid.
                if (f == "" && l == "")
                    continue;
                int freq, level;
                // Parses with the invariant culture and whole numbers only: "-85" is accepted, but
                // "-85.5" or "1,000" fails and stops the whole build, showing the row number
                // counted from 1.
                if (!int.TryParse(f, NumberStyles.Integer, CultureInfo.InvariantCulture, out freq) || !int.TryParse(l, NumberStyles.Integer, CultureInfo.InvariantCulture, out level))
                {
                    MessageBox.Show("Row " + (row.Index + 1) + " needs a frequency in kHz and a level in dB, as whole numbers.", "Spectrum Mask", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
                points.Add(new Point(freq, level));
            }
            // Counted after blank rows are skipped, so one filled row plus several empty ones is
            // still rejected.
            if (points.Count < 2)
            {
                MessageBox.Show("A mask needs at least two points.", "Spectrum Mask", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            // Points are ordered by frequency only; rows with the same frequency are all kept, in
            // no guaranteed order.
            points.Sort((a, b) => a.X.CompareTo(b.X));
            // A blank name falls back to "Mask", the same default a new editor starts with.
            string name = _tbName.Text.Trim() == "" ? "Mask" : _tbName.Text.Trim();
            SCRefLine line = new SCRefLine(name, points.ToArray(), _cbRelative.Checked);
            line.OverrideEmbedded = _cbOverride.Checked;
            return line;
        }

        /// <summary>Writes the edited mask to a .mask file.</summary>
        public bool saveTo(string path)
        {
            SCRefLine line = buildMask();
            if (line == null)
                return false;
            try
            {
                // Any exception from writing is reported and turned into a false result, so
                // callers get true only once the file has been written.
                line.save(path);
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to save the mask. Error : " + e.Message, "File Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>Makes the edited mask the active one.</summary>
        public bool apply()
        {
            SCRefLine line = buildMask();
            if (line == null)
                return false;
            // Reached only with a valid mask; each press of Apply hands SA a new SCRefLine.
            SA.setMask(line);
            return true;
        }
    }
}
