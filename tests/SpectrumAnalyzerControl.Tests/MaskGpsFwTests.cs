/*
 * Exercises the mask, GPS-tagging and firmware-upgrade paths of SAMainWnd by clicking its own menu
 * panels and calling its private handlers through reflection. Each test builds the window either
 * with Open, on a device from DeviceFixture, or with OpenFiles, on curve files written here. Modal
 * dialogs are answered by a WinForms timer whose ticks run inside the dialog's own message loop,
 * so a click that blocks on ShowDialog still returns. The constructor points the static
 * SAMainWnd.CACHE_DIR into a per-instance temp folder and Dispose restores it, so the GPS cache
 * one test writes is never read by another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using DeviceStandIn;
using Xunit;
using static SpectrumAnalyzerControl.Tests.Ui;

namespace SpectrumAnalyzerControl.Tests
{
    /// <summary>
    /// Masks (MaskEditor, MASK menu), GPS tags (SM_GPS_Impot, GPS cache) and firmware upgrade
    /// (UPDATE FW, FWUpgradeDialog), driven as the program drives them, against the stand-in.
    /// </summary>
    public class MaskGpsFwTests : IDisposable
    {
        /// <summary>
        /// Menu indices: TOOLS picks _level2Menu[3] and MASK_MENU its third button, whose level-3
        /// panel is L3[3][2]; SYSTEM and UPDATE_FW pick the second button of _level2Menu[4]. If the
        /// menu order changes, these indices land on other buttons.
        /// </summary>
        const int TOOLS = 3, SYSTEM = 4, MASK_MENU = 2, UPDATE_FW = 1;
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own randomly named
        /// folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "hH_" + Path.GetRandomFileName());
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the value from before
        /// the constructor overwrites it, and Dispose can restore it.
        /// </summary>
        readonly string _cacheDir = SAMainWnd.CACHE_DIR;

        public MaskGpsFwTests()
        {
            Directory.CreateDirectory(_dir);
            // Keeping the cache under _dir lets Dispose's recursive delete remove it with
            // everything else.
            SAMainWnd.CACHE_DIR = Path.Combine(_dir, "Cache");     // the GPS cache of these tests
        }

        public void Dispose()
        {
            SAMainWnd.CACHE_DIR = _cacheDir;
            // Delete errors are ignored, so cleanup never fails a test whose assertions passed.
            try { Directory.Delete(_dir, true); } catch { }
        }

        // Answers modal dialogs as they come up (the timer ticks inside their message loops).
        static System.Windows.Forms.Timer Answer(Func<Form, bool> answer)
        {
            // The timer is polled on the UI thread's message loop, including the nested loop that
            // ShowDialog runs, so it sees dialogs opened by a Click that has not returned yet.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                // ToArray takes a snapshot because answer may close a form, which changes
                // OpenForms while it is enumerated; non-modal forms such as the MaskEditor are
                // never offered, and at most one dialog is answered per tick.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.Modal && answer(f))
                        return;
            };
            timer.Start();
            // The caller must Stop the timer; otherwise it keeps answering dialogs raised by later
            // steps.
            return timer;
        }

        /// <summary>
        /// Bundles the window with its TelnoZa, display, device and the private menu panels that
        /// the tests click.
        /// </summary>
        class Wnd
        {
            public SAMainWnd W; public TelnoZa SA; public SA_Display D; public StandIn Dev; public Panel[] L2; public Panel[][] L3;
            /// <summary>
            /// Buttons of the MASK panel as the tests use them: 1 SELECT MASK, 2 MASK CENTER, 3
            /// MASK LEVEL, 4 SHOW STATUS.
            /// </summary>
            public Control Mask(int i) { return L3[TOOLS][MASK_MENU].Controls[i]; }

            public void Type(string text) { TypeOnPad(W, text); }

            /// <summary>
            /// The window is closed first and its messages pumped, and only then is the device
            /// disposed.
            /// </summary>
            public void Close() { W.Close(); Application.DoEvents(); Dev.Dispose(); }
        }

        // The main window on the live stand-in, as the start-up dialog opens it.
        static Wnd Open(string family = "V2")
        {
            // The fonts are static and are loaded once per process; a null FontBold means no
            // earlier test has loaded them.
            if (SAMainWnd.FontBold == null)
                SAMainWnd.loadFonts();
            Wnd r = new Wnd();
            r.Dev = DeviceFixture.StartDevice(family);
            r.SA = DeviceFixture.Connect(r.Dev);
            r.W = new SAMainWnd(r.SA, null);
            r.W.Show();
            // These private fields are read by name, so renaming them breaks the tests at run
            // time, not at compile time.
            r.D = (SA_Display)Get(r.W, "_spectrumPanel");
            r.L2 = (Panel[])Get(r.W, "_level2Menu");
            r.L3 = (Panel[][])Get(r.W, "_level3Menu");
            // Pump waits until the display has a buffer and the device is detected; otherwise the
            // test fails with the given message.
            Assert.True(Pump(() => r.D.Buffer != null && r.SA.IsDetected), "no live display");
            DeviceFixture.NextSweep(r.SA);
            return r;
        }

        // TOOLS > MASK > SELECT MASK opens the editor modeless.
        static MaskEditor SelectMask(Wnd w)
        {
            // The clicks follow the menu path a user takes; Mask(1) lives in the panel reached
            // through the first two clicks.
            Click(((Panel)Get(w.W, "pMainMenu")).Controls[TOOLS]);
            Click(w.L2[TOOLS].Controls[MASK_MENU]);
            Click(w.Mask(1));
            // Last picks the newest editor if an earlier one is still open.
            return Application.OpenForms.OfType<MaskEditor>().Last();
        }

        // Ticks "Relative" and types a flat mask 3 dB over the placement across the whole span.
        static void EnterPoints(MaskEditor ed)
        {
            // Relative mask points are offsets from the placement (LocationOnSpectrum), not
            // absolute frequencies and levels.
            ed.Controls.OfType<CheckBox>().First(c => c.Text.StartsWith("Relative")).Checked = true;
            DataGridView grid = ed.Controls.OfType<DataGridView>().Single();
            grid.Rows.Add("3000000", "3");
            grid.Rows.Add("-3000000", "3");
        }

        [Fact]
        public void Mask_EnteredSavedAndApplied_ShowsPass()
        {
            string file = Path.Combine(_dir, "carrier.mask");
            // The rows go in as +3 MHz then -3 MHz, yet this expected list is ordered by ascending
            // X, so the saved and applied points come out sorted.
            Point[] points = { new Point(-3000000, 3), new Point(3000000, 3) };
            OnUi(() =>
            {
                Wnd w = Open();
                MaskEditor ed = SelectMask(w);
                Assert.True(ed.Visible && !ed.Modal);
                EnterPoints(ed);
                // The file is saved before apply; both calls return true on success.
                Assert.True(ed.saveTo(file));
                Assert.True(ed.apply());
                Assert.Equal(points, w.SA.RefLine.Points);
                Assert.True(w.SA.RefLine.Visible && w.SA.RefLine.IsRelative);
                // Pass goes with a negative MaskSpectrumDelta and Fail with a positive one (see
                // the next test).
                Assert.True(Pump(() => (bool)Get(w.D, "_maskPassed") && w.SA.RefLine.MaskSpectrumDelta < 0), "no Pass over the carrier");
                ed.Close();
                w.Close();
            });
            // Read back after OnUi returns, this shows the file on disk holds the same points in
            // the same order.
            Assert.Equal(points, SCRefLine.LoadRefLine(null, file).Points);
        }

        [Fact]
        public void MaskCenterAndLevel_MoveTheMask_ShowStatusPassAndFail_OutOfRangeRefused()
        {
            OnUi(() =>
            {
                Wnd w = Open();
                MaskEditor ed = SelectMask(w);
                EnterPoints(ed);
                ed.apply();
                ed.Close();
                Assert.True(Pump(() => (bool)Get(w.D, "_maskPassed")), "no Pass");

                // MASK CENTER puts the display into RefLineFreq edit, so the typed text sets the
                // mask centre.
                Click(w.Mask(2));                                   // MASK CENTER
                Assert.Equal(SAProperty.RefLineFreq, w.D.PropertyInEdit);
                w.Type("4000");
                // The typed 4000 becomes X = 4,000,000, a factor of 1000 from the typed value.
                Assert.Equal(4000000, w.SA.RefLine.LocationOnSpectrum.X);

                Click(w.Mask(3));                                   // MASK LEVEL
                Assert.Equal(SAProperty.RefLineLevel, w.D.PropertyInEdit);
                // A typed level sets Y as given and leaves X at 4,000,000.
                w.Type("-70");
                Assert.Equal(new Point(4000000, -70), w.SA.RefLine.LocationOnSpectrum);
                // The mask, moved off the carrier's place, now lies under it.
                Assert.True(Pump(() => !(bool)Get(w.D, "_maskPassed")), "no Fail");
                Assert.True(w.SA.RefLine.MaskSpectrumDelta > 0);

                // Wheel steps go up to the top (-20 dBm less the 3 dB mask top); setMask refuses
                // the steps past it with its message.
                MethodInfo wheel = typeof(SAMainWnd).GetMethod("SAMainWnd_MouseWheel", ALL);
                // The loop is meant to overshoot: from -70 the wheel must reach the -23 top and
                // then be refused, as the next two assertions expect.
                for (int i = 0; i < 60; i++)
                    wheel.Invoke(w.W, new object[] { w.W, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120) });
                // The refusal shows up as the first TemporaryMessage, and Y stays pinned at the
                // top.
                Assert.Equal("Mask Level Out Of Range", w.SA.TemporaryMessage[0]);
                Assert.Equal(-23, w.SA.RefLine.LocationOnSpectrum.Y);
                // A typed level over the top is not taken.
                w.Type("-10");
                // The typed value is refused and the last accepted level, -23, stays.
                Assert.Equal(-23, w.SA.RefLine.LocationOnSpectrum.Y);

                // SHOW STATUS starts selected with the status shown, and each click toggles
                // ShowMaskStatus.
                SA_Button status = (SA_Button)w.Mask(4);            // SHOW STATUS off and on
                Assert.True(status.IsSelected && w.D.ShowMaskStatus);
                Click(status);
                Assert.False(w.D.ShowMaskStatus);
                Click(status);
                Assert.True(w.D.ShowMaskStatus);
                w.Close();
            });
        }

        // A Sub3 .scc curve (d12 layout b) captured at the given time.
        static string WriteCurve(string dir, string name, DateTime t)
        {
            // A zero-filled 133-byte buffer; only the listed offsets are written, with
            // BitConverter.
            byte[] b = new byte[133];
            b[0] = 0xAA; b[1] = 0x55;
            BitConverter.GetBytes(2400000).CopyTo(b, 4);
            BitConverter.GetBytes(2401000).CopyTo(b, 8);
            BitConverter.GetBytes((short)-120).CopyTo(b, 18);
            BitConverter.GetBytes((short)-20).CopyTo(b, 20);
            BitConverter.GetBytes(2400500).CopyTo(b, 24);
            BitConverter.GetBytes(5).CopyTo(b, 44);
            new byte[] { 0xFA, 0x00, 0x15, 0x60 }.CopyTo(b, 48);
            // The loop runs for k = 54 and k = 60 only, writing the capture time twice, year less
            // 2000 in one byte, so only years 2000 to 2255 fit.
            for (int k = 54; k <= 60; k += 6)
                new byte[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second }.CopyTo(b, k);
            new byte[] { 0x3C, 0x43, 0x4A, 0x51, 0x58 }.CopyTo(b, 128);
            string path = Path.Combine(dir, name);
            // The file name later shows up in the import, and the full path shows up in the GPS
            // cache.
            File.WriteAllBytes(path, b);
            return path;
        }

        // A GPX 1.1 track, a point every 10 minutes from start (times written in UTC).
        static string WriteGpx(string dir, DateTime start, int count)
        {
            // Point i sits at lat 46.05 + 0.001i, lon 14.5 + 0.001i, elevation 300 + i and time
            // start + 10i minutes; point 1 is therefore 46.051 / 14.501 / 301 at start + 10 min.
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\"?>\n<gpx version=\"1.1\" creator=\"test\" xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><trkseg>\n");
            for (int i = 0; i < count; i++)
                sb.AppendFormat("<trkpt lat=\"{0}\" lon=\"{1}\"><ele>{2}</ele><time>{3}</time></trkpt>\n", (46.05 + i * 0.001).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    (14.5 + i * 0.001).ToString(System.Globalization.CultureInfo.InvariantCulture), 300 + i, XmlConvert.ToString(start.AddMinutes(10 * i), XmlDateTimeSerializationMode.Utc));
            sb.Append("</trkseg></trk></gpx>\n");
            // The name is fixed, so a second call in the same folder overwrites the track.
            string path = Path.Combine(dir, "track.gpx");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>
        /// The curve stores local clock fields while the track stores UTC, so a match at offset 0
        /// in the Theory shows the two are compared on one clock.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2024, 5, 17, 12, 30, 0, DateTimeKind.Local);

        // Opens the window on the curves, as the program does with files given at start.
        static SAMainWnd OpenFiles(params string[] files)
        {
            if (SAMainWnd.FontBold == null)
                SAMainWnd.loadFonts();
            SimpleSettings.AppSettings.ActiveConnection = 1;
            // Paths are passed as one string, each quoted and placed back to back, e.g. "a""b""c";
            // the second argument is empty.
            SAMainWnd w = new SAMainWnd("\"" + string.Join("\"\"", files) + "\"", "");
            w.Show();
            // DoEvents lets the window's start-up handling run before the test reads the imports.
            Application.DoEvents();
            return w;
        }

        [Fact]
        public void GpxDropped_TagsTheTwoCurvesOnTheTrack_AndTheTagsSurviveARestart()
        {
            // Curve a is 1 minute after track point 0 (T0) and b is 1.5 minutes after point 1
            // (T0+10); c is 2 h 40 min after the last point (T0+20), beyond the margin, so a and b
            // get tagged and c does not.
            string[] curves = {
                WriteCurve(_dir, "a.scc", T0.AddMinutes(1)),
                WriteCurve(_dir, "b.scc", T0.AddMinutes(11).AddSeconds(30)),
                WriteCurve(_dir, "c.scc", T0.AddHours(3)) };
            string gpx = WriteGpx(_dir, T0, 3);
            OnUi(() =>
            {
                SAMainWnd w = OpenFiles(curves);
                Assert.Equal(3, w.SA.TotalImportCount);
                bool shown = false;
                // Only SM_GPS_Impot is answered; any other modal form is left alone (false), so a
                // different dialog would block the drop.
                System.Windows.Forms.Timer answer = Answer(f =>
                {
                    if (!(f is SM_GPS_Impot)) return false;
                    shown = true;
                    f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                    return true;
                });
                // The private DragDrop handler gets a FileDrop holding the GPX path, as a real
                // drop would; it shows SM_GPS_Impot modally, and the timer clicks OK.
                typeof(SAMainWnd).GetMethod("SAMainWnd_DragDrop", ALL).Invoke(w, new object[] { w,
                    new DragEventArgs(new DataObject(DataFormats.FileDrop, new string[] { gpx }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                answer.Stop();
                Assert.True(shown);
                List<SCC_IMPORT> imports = w.SA.ImportedFiles;
                // Import order follows the order of the files given: imports[0] gets point 0,
                // imports[1] gets point 1 (14.501 and 301), and a NaN latitude marks an untagged
                // curve.
                Assert.Equal(46.05, imports[0].Latitude, 6);
                Assert.Equal(14.501, imports[1].Longitude, 6);
                Assert.Equal(301, imports[1].Altitude, 6);
                Assert.True(double.IsNaN(imports[2].Latitude));
                w.Close();
                // The TelnoZa is closed as well, so the second window starts on a fresh import of
                // the same files.
                w.SA.close();
                Application.DoEvents();

                w = OpenFiles(curves);                              // a later run: from the GPS cache
                imports = w.SA.ImportedFiles;
                Assert.Equal(46.05, imports[0].Latitude, 6);
                Assert.Equal(46.051, imports[1].Latitude, 6);
                Assert.True(double.IsNaN(imports[2].Latitude));
                w.Close();
                w.SA.close();
            });
            // The cache lines are tab-separated (full curve path, latitude, longitude, altitude),
            // and an untagged curve gets no line.
            string cache = File.ReadAllText(Path.Combine(SAMainWnd.CACHE_DIR, SAMainWnd.GPS_CACHE_FILE));
            Assert.Contains(curves[1] + "\t46.051\t14.501\t301", cache);
            Assert.DoesNotContain(curves[2], cache);
        }

        // Curve time = track time + offset, within GPS_TAG_TIME_MARGIN (2) minutes, not on it.
        [Theory]
        [InlineData(1, 0, true)]
        [InlineData(2, 0, false)]           // on the margin
        [InlineData(61, 60, true)]          // the clock an hour ahead of the track
        public void GpxTimeMatching_UsesTheMarginAndTheOffset(double curveMinutes, int offsetMinutes, bool tagged)
        {
            // The curve time in minutes after T0 may be fractional, which is why curveMinutes is a
            // double.
            string curve = WriteCurve(_dir, "m.scc", T0.AddMinutes(curveMinutes));
            // The points are at T0-30, -20, -10 and T0, and the last one is at lat 46.05 + 3 x
            // 0.001 = 46.053.
            string gpx = WriteGpx(_dir, T0.AddMinutes(-30), 4);     // track ends at T0
            TelnoZa sa = new TelnoZa(null, "127.0.0.1", "admin", "admin", COMServerType.Olimex, 1);
            sa.importFromFile("m.scc", File.ReadAllBytes(curve), File.GetLastWriteTime(curve), curve, true);
            using (SM_GPS_Impot dlg = new SM_GPS_Impot(sa, gpx))
                dlg.tag(TimeSpan.FromMinutes(offsetMinutes));
            // A curve exactly 2 minutes from a point is not tagged, so the margin is exclusive.
            Assert.Equal(tagged, !double.IsNaN(sa.ImportedFiles[0].Latitude));
            if (tagged)
                Assert.Equal(46.053, sa.ImportedFiles[0].Latitude, 6);
            sa.close();
        }

        [Fact]
        public void UpdateFw_OnTheServerLink_ListsNothingAndOpensNoDialog()
        {
            OnUi(() =>
            {
                Wnd w = Open("V1");                                 // UPDATE FW serves V1 devices
                // A HashSet counts each answered form once, even if it stays open across several
                // ticks.
                HashSet<Form> seen = new HashSet<Form>();
                // The program first asks to copy the firmware to the device's drive: OK.
                System.Windows.Forms.Timer answer = Answer(f =>
                {
                    seen.Add(f);
                    // Setting DialogResult on a modal form closes it; FWUpgradeDialog would be
                    // cancelled, and every other form gets OK.
                    f.DialogResult = f is FWUpgradeDialog ? DialogResult.Cancel : DialogResult.OK;
                    return true;
                });
                Click(((Panel)Get(w.W, "pMainMenu")).Controls[SYSTEM]);
                Click(w.L2[SYSTEM].Controls[UPDATE_FW]);
                answer.Stop();
                Assert.Single(seen);                                // the question, no FWUpgradeDialog
                Assert.False(seen.Single() is FWUpgradeDialog);
                // Commands is the device's record of what it received; neither a firmware listing
                // nor an update reached it.
                Assert.DoesNotContain(w.Dev.Commands, c => c.StartsWith("dir firmware") || c.StartsWith("updatefw"));
                // Even without the dialog, sweeping is stopped and the error text is left set.
                Assert.Equal(SweepMode.Stop, w.SA.SweepMode);
                Assert.Equal("FIRMWARE UPGRADE IN PROGRESS", w.SA.SAError);
                w.Close();
            });
        }

        [Fact]
        public void FWUpgradeDialog_StartsTheUpgradeWithTheChosenFile()
        {
            // A serial link whose port is not open: the command goes out (and fails) char by char.
            TelnoZa sa = new TelnoZa("/dev/hH-no-port", null, null, null, COMServerType.Olimex, 23);
            StringWriter console = new StringWriter();
            TextWriter stdout = Console.Out;
            OnUi(() =>
            {
                FWUpgradeDialog dlg = new FWUpgradeDialog(new List<string> { "SC_V501.FW", "SC_V502.FW", "SC_V503.FW" }, sa);
                dlg.Show();
                dlg.Controls.OfType<ListBox>().Single().SelectedIndex = 1;
                // TelnoZa reports the commands it sends on the console; the redirection spans only
                // the click, and finally puts stdout back even if the click throws.
                Console.SetOut(console);
                try
                {
                    dlg.Controls.OfType<Button>().First(b => b.Text == "Upgrade").PerformClick();
                }
                finally
                {
                    Console.SetOut(stdout);
                }
                // Upgrade closes the dialog with OK, after which it is either disposed or hidden.
                Assert.Equal(DialogResult.OK, dlg.DialogResult);
                Assert.True(dlg.IsDisposed || !dlg.Visible);
            });
            // SelectedIndex 1 is "SC_V502.FW", which goes out as "sc_v502": lower-cased, with the
            // extension dropped.
            Assert.Contains("<updatefw sc_v502> sent", console.ToString());
            Assert.DoesNotContain("sc_v501", console.ToString());
        }
    }
}
