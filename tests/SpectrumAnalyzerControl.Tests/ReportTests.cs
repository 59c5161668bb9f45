/*
 * Builds site reports through TOOLS > EXPORT in imported mode: ADD puts the active import into an
 * SMR as an SMR_SITE, SHOW writes the report to TEMP_DIR and opens SM_Report_Preview, and NEW
 * starts over. withWindow opens SAMainWnd on two V1 curves written here and gives one of them a
 * GPS position in memory. The buttons are driven by calling the private export_settings_click
 * handler with the button as sender. The static TEMPLATE_DIR and TEMP_DIR are pointed into a
 * per-test folder and restored in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SpectrumAnalyzerControl.Tests
{
    // Site reports: TOOLS -> EXPORT -> ADD TO REPORT / SHOW REPORT / NEW REPORT in imported mode.
    // The questions asked when a site is added again, and NEW REPORT over an existing report,
    // are MessageBoxes and were checked by use.
    public class ReportTests : IDisposable
    {
        /// <summary>
        /// Indices into the Controls of the EXPORT panel, _level3Menu[3][3].
        /// </summary>
        const int ADD = 2, SHOW = 3, NEW = 4;   // buttons of TOOLS -> EXPORT

        readonly string _dir = Path.Combine(Path.GetTempPath(), "ReportTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both values are captured before the constructor overwrites the statics.
        /// </summary>
        readonly string _oldTemplateDir = SAMainWnd.TEMPLATE_DIR, _oldTempDir = SAMainWnd.TEMP_DIR;

        public ReportTests()
        {
            Directory.CreateDirectory(_dir);
            SAMainWnd.TEMPLATE_DIR = Path.Combine(_dir, "Templates");
            SAMainWnd.TEMP_DIR = _dir + "\\Temp";   // joined as the program joins it
        }

        public void Dispose()
        {
            SAMainWnd.TEMPLATE_DIR = _oldTemplateDir;
            SAMainWnd.TEMP_DIR = _oldTempDir;
            // This delete is not guarded, so a file still held open makes the test fail in
            // Dispose.
            Directory.Delete(_dir, true);
        }

        // A V1 curve, 2400-2500 MHz in 500 kHz steps with a -40 dBm carrier at 2450 MHz;
        // markerMhz 0 lies outside the span, so the file has no marker.
        string writeCurve(string name, int markerMhz)
        {
            // A 64-byte header plus 201 samples: (2500 - 2400) MHz / 0.5 MHz = 200 steps, which
            // gives 201 points, and sample 100 falls at 2400 + 100 x 0.5 = 2450 MHz.
            byte[] b = new byte[64 + 201];
            // be16 writes big-endian, high byte first; -120 goes in as 0xFF, 0x88.
            Action<int, int> be16 = (at, v) => { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; };
            be16(0, 2400);
            be16(2, 2500);
            be16(8, markerMhz);
            be16(16, 0xF800);   // no level offset
            be16(20, -120);
            be16(22, -20);
            new byte[] { 24, 5, 17, 10, 30, 0 }.CopyTo(b, 40);
            for (int i = 0; i < 201; i++)
                b[64 + i] = (byte)(sbyte)(i == 100 ? -40 : -90);
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, b);
            return path;
        }

        // Runs body on an STA thread with the main window shown in imported mode on gps.scc
        // (marker, GPS position) and plain.scc.
        void withWindow(Action<SAMainWnd> body)
        {
            // Quoted paths placed back to back, as SAMainWnd takes the files given at start.
            string files = "\"" + writeCurve("gps.scc", 2450) + "\"\"" + writeCurve("plain.scc", 0) + "\"";
            Ui.OnUi(() =>
            {
                SAMainWnd w = new SAMainWnd(files, "");
                w.Show();
                // The position is set on the import in memory, not in the file, and ADD reads it
                // from there.
                SCC_IMPORT gps = w.SA.ImportedFiles.First(i => i.FileName == "gps.scc");
                gps.Latitude = 46.0512;
                gps.Longitude = 14.506;
                gps.Altitude = 295;
                body(w);
            });
        }

        static void click(SAMainWnd w, int id)
        {
            // The handler is called directly with the button as sender; which action it takes
            // depends on that sender.
            Control button = Ui.Get<Panel[][]>(w, "_level3Menu")[3][3].Controls[id];
            Ui.Call(w, "export_settings_click", button, EventArgs.Empty);
        }

        static SMR report(SAMainWnd w)
        {
            return Ui.Get<SMR>(w, "_report");
        }

        // Adds the active import, then the next one.
        static void addBoth(SAMainWnd w)
        {
            click(w, ADD);
            // nextFileClick moves ActiveImport to the next file, so the second ADD adds plain.scc.
            Ui.Call(w, "nextFileClick", null, EventArgs.Empty);
            click(w, ADD);
        }

        static string field(SMR_SITE site, ReportObjectField f)
        {
            // First throws if the site has no field with that tag.
            return site.Fields.First(a => a.TAG == f.ToString()).Value;
        }

        // Clicks the button; a preview it opens is handed to inspect and closed.
        static List<SM_Report_Preview> clickShowing(SAMainWnd w, int id, Action<SM_Report_Preview> inspect)
        {
            List<SM_Report_Preview> shown = new List<SM_Report_Preview>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // ToList takes a snapshot because Close changes OpenForms; the finally closes the
                // preview even when inspect throws, so the modal loop ends.
                foreach (SM_Report_Preview p in Application.OpenForms.OfType<SM_Report_Preview>().ToList())
                {
                    shown.Add(p);
                    try { inspect(p); }
                    finally { p.Close(); }
                }
            };
            timer.Start();
            try { click(w, id); }
            finally { timer.Dispose(); }
            return shown;
        }

        static IEnumerable<Control> all(Control c)
        {
            // Depth-first, each parent before its children; the box lookup in EditedFields relies
            // on this order.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
        }

        [Fact]
        public void AddToReport_CreatesDefaultReportAndFillsEachSiteFromItsImport()
        {
            withWindow(w =>
            {
                Assert.Null(report(w));
                click(w, NEW);   // no report yet: NEW REPORT does nothing, the first ADD creates it
                Assert.Null(report(w));

                click(w, ADD);
                string first = w.SA.ActiveImport.FileName;
                // The confirmation names the file that was added.
                Assert.Contains(first + " added to report", (string)w.SA.TemporaryMessage[0]);
                Assert.True(Directory.Exists(SAMainWnd.TEMPLATE_DIR));
                Ui.Call(w, "nextFileClick", null, EventArgs.Empty);
                click(w, ADD);

                SMR_SITE gps = report(w).getSite("gps.scc"), plain = report(w).getSite("plain.scc");
                Assert.NotNull(gps.Image);
                Assert.NotNull(plain.Image);
                // Level and MarkerFreq come from the -40 dBm carrier at 2450 MHz, and the position
                // from the values set in withWindow; plain.scc has no marker and no position, so
                // all five of its fields are empty.
                Assert.Equal("-40", field(gps, ReportObjectField.Level));
                Assert.Contains("2450", field(gps, ReportObjectField.MarkerFreq));
                Assert.Equal("46.0512", field(gps, ReportObjectField.Latitude));
                Assert.Equal("14.506", field(gps, ReportObjectField.Longitude));
                Assert.Equal("295", field(gps, ReportObjectField.Altitude));
                Assert.NotEqual("", field(gps, ReportObjectField.Device));
                foreach (ReportObjectField f in new[] { ReportObjectField.Level, ReportObjectField.MarkerFreq, ReportObjectField.Latitude, ReportObjectField.Longitude, ReportObjectField.Altitude })
                    Assert.Equal("", field(plain, f));
            });
        }

        [Fact]
        public void ShowReport_WritesBothSitesWithImagesAndShowsThem()
        {
            withWindow(w =>
            {
                addBoth(w);
                int pictures = 0;
                string[] values = null;
                var shown = clickShowing(w, SHOW, p =>
                {
                    // Only pictures that actually hold an image are counted.
                    pictures = all(p).OfType<PictureBox>().Count(b => b.Image != null);
                    values = all(p).OfType<TextBox>().Select(t => t.Text).ToArray();
                });

                Assert.Single(shown);
                Assert.Equal(2, pictures);
                Assert.Contains("46.0512", values);
                Assert.Contains("-40", values);
                // The HTML and one PNG per site (site1, site2, in the order added) are written
                // into TEMP_DIR.
                string html = File.ReadAllText(Path.Combine(SAMainWnd.TEMP_DIR, SMR.REPORT_FILE));
                Assert.Contains("<h2>gps.scc</h2>", html);
                Assert.Contains("<h2>plain.scc</h2>", html);
                Assert.Contains("<td>46.0512</td>", html);
                foreach (string image in new[] { "site1.png", "site2.png" })
                {
                    Assert.Contains("src=\"" + image + "\"", html);
                    using (Stream png = File.OpenRead(Path.Combine(SAMainWnd.TEMP_DIR, image)))
                    using (Image img = Image.FromStream(png))
                        Assert.True(img.Width > 0);
                }
            });
        }

        [Fact]
        public void ShowReport_WithoutReportDoesNothing()
        {
            withWindow(w =>
            {
                Assert.Empty(clickShowing(w, SHOW, p => { }));
                Assert.Null(report(w));
                // Without a report, TEMP_DIR is never even created.
                Assert.False(Directory.Exists(SAMainWnd.TEMP_DIR));
            });
        }

        // A template file: a heading line and a malformed line are skipped, a disabled field is
        // not reported, and the flags reach every site's own copy of the fields.
        string writeTemplate()
        {
            Directory.CreateDirectory(SAMainWnd.TEMPLATE_DIR);
            string path = Path.Combine(SAMainWnd.TEMPLATE_DIR, "survey.txt");
            // Fields separated by semicolons follow the heading line: TAG, Name, Value, Enabled,
            // Editable, Decimal.
            File.WriteAllLines(path, new[] {
                "TAG;Name;Value;Enabled;Editable;Decimal",
                "Level;Level [dBm];;true;false;false",
                "Distance;Distance [m];12.5;true;true;true",
                "Comment;Remarks;;true;true;false",
                "Internal;Internal;secret;false;true;false",
                "not a field" });
            return path;
        }

        // The preview on a report from a template file: typed values reach the saved report
        // under each field's rules; fields that are not editable are read-only.
        [Fact]
        public void EditedFields_AreSavedUnderTheirRules()
        {
            withWindow(w =>
            {
                SMR smr = new SMR("Spectrum Report", writeTemplate());
                // Putting the report into the private _report makes ADD add to it instead of
                // creating the default report.
                typeof(SAMainWnd).GetField("_report", Ui.ALL).SetValue(w, smr);
                click(w, ADD);
                // createReport returns the path of the file it wrote, and the preview opens on it.
                string file = smr.createReport(SAMainWnd.TEMP_DIR);

                using (SM_Report_Preview p = new SM_Report_Preview(smr, file, w.SA))
                {
                    List<Control> controls = all(p).ToList();
                    // Each field's TextBox is the control right after its Label in all()'s order.
                    Func<string, TextBox> box = name => (TextBox)controls[controls.IndexOf(controls.First(c => c is Label && c.Text == name)) + 1];
                    Assert.True(box("Level [dBm]").ReadOnly);
                    Assert.False(box("Remarks").ReadOnly);
                    box("Remarks").Text = "Mast on the roof";
                    box("Distance [m]").Text = "far away";   // decimal: text keeps the value
                }
                string dir = Path.Combine(_dir, "Saved");
                // Writing again into another folder shows the edits were kept in smr after the
                // preview was disposed.
                string html = File.ReadAllText(smr.createReport(dir));
                Assert.Contains("<th align=\"left\">Remarks</th><td>Mast on the roof</td>", html);
                // The text "far away" was refused, so the template value 12.5 remains.
                Assert.Contains("<th align=\"left\">Distance [m]</th><td>12.5</td>", html);
                Assert.Contains("<th align=\"left\">Level [dBm]</th><td>-40</td>", html);
                Assert.DoesNotContain("secret", html);   // a disabled field is not reported
            });
        }

        [Fact]
        public void Attribute_ValueRules()
        {
            SMR_ATTR attr = new SMR_ATTR("D", "Distance", "1.5", true) { Editable = false, Decimal = true };
            // The clone carries the flags and the value, but later changes to the clone leave attr
            // alone.
            SMR_ATTR copy = attr.clone();
            Assert.False(copy.Editable);
            Assert.True(copy.Decimal);

            copy.Value = "abc";
            // On a Decimal attribute, a non-number is refused and the old value stays.
            Assert.Equal("1.5", copy.Value);
            copy.Value = "2.75";
            Assert.Equal("2.75", copy.Value);
            Assert.Equal("1.5", attr.Value);

            CultureInfo old = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as decimal separator, yet "2.75" still reads as 2.75, so
            // ValueAsDouble does not follow the current culture; a non-number gives NaN.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(2.75, copy.ValueAsDouble);
                Assert.True(double.IsNaN(new SMR_ATTR("T", "Text", "abc", true).ValueAsDouble));
            }
            finally { Thread.CurrentThread.CurrentCulture = old; }
        }
    }
}
