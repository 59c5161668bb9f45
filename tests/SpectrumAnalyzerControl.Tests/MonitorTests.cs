using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DeviceStandIn;
using Xunit;

namespace SpectrumAnalyzerControl.Tests
{
    // Spectrum monitoring: TRACE -> SPECTRUM MONITOR (LOAD/SAVE/EDIT CFG, REPORT), .smmc files
    // dropped or given at start, and the reader thread's per-sweep checks against the stand-in
    // (V2, carrier 2450 MHz at -30 dBm). The file dialogs of LOAD/SAVE CFG and the error
    // MessageBox for a broken file block, so those calls are made as the handlers make them.
    public class MonitorTests : IClassFixture<MonitorTests.Live>
    {
        // One program window, live on the stand-in, for the whole class: every window left behind
        // keeps its display threads running.
        public class Live : IDisposable
        {
            public readonly string Root = Path.Combine(Path.GetTempPath(), "MonitorTests_" + Guid.NewGuid().ToString("N"));
            public readonly StandIn Dev = DeviceFixture.StartDevice("V2");
            public readonly SAMainWnd W;

            public Live()
            {
                W = new SAMainWnd((string)null, "");
                W.Show();
                waitFor(() => W.SA.IsDetected);
            }

            public void Dispose()
            {
                try { W.SA.close(); } catch { }
                W.Dispose();
                Dev.Dispose();
                if (Directory.Exists(Root))
                    Directory.Delete(Root, true);
            }
        }

        readonly Live _live;
        readonly StandIn _dev;
        readonly string _dir;

        // Each test gets its own results folder, the carrier at 2450 MHz, no markers, PiB or mask,
        // and the span 2400-2500 MHz.
        public MonitorTests(Live live)
        {
            _live = live;
            _dev = live.Dev;
            _dir = Path.Combine(live.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            _dev.CarrierKhz = 2450000;
            TelnoZa sa = live.W.SA;
            if (sa.RefLine != null)
                sa.setMask(false);
            SA_Display p = panel(live.W);
            foreach (SA_Marker m in p.Markers)
                m.set(Marker.None);
            p.PM = false;
            sa.StartFrequency = 2400000;
            sa.EndFrequency = 2500000;
            waitFor(() => sa.spectrumPoints.Length == 401 && sa.spectrumPoints[200].Y > -40);
        }

        static void waitFor(Func<bool> done, int ms = 60000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        static SA_Display panel(SAMainWnd w) { return Ui.Get<SA_Display>(w, "_spectrumPanel"); }

        static int stat(SpectrumMonitor sm, string name) { return Convert.ToInt32(sm.Statistics[name]); }

        // Stops saving (no mode matches) and lets a save in progress finish.
        static void stopSaving(SpectrumMonitor sm)
        {
            sm.SaveMode = "none";
            int sweeps = stat(sm, "Sweeps");
            waitFor(() => stat(sm, "Sweeps") >= sweeps + 2);
        }

        // The results page that REPORT opens, ResultsDir\MONITORING_<StartTime>.html, read
        // between two rewrites by the reader thread.
        static string readPage(SpectrumMonitor sm)
        {
            string page = "";
            waitFor(() => (page = File.ReadAllText(Path.Combine(sm.ResultsDir, "MONITORING_" + sm.StartTime.ToString(SpectrumMonitor.SCC_FORMAT) + ".html"))).Contains("</html>"));
            return page;
        }

        // A FREQ marker A at 2450 MHz and power in band 2450 MHz / 10 MHz, as the user sets them.
        static void setMarkerAndPib(SA_Display p)
        {
            p.Markers[0].set(Marker.FREQ, 2450000, p.Buffer != null ? p.Buffer.Points : null, 250);
            p.PM_Mode = 0;
            p.PMBw = 10000;
            p.PMFreq = 2450000;
            p.PM = true;
        }

        [Fact]
        public void SaveCfg_ThenLoadCfg_RestoresMarkersPibAndTargets_AndRaisesMonitor()
        {
            SAMainWnd w = _live.W;
            SA_Display p = panel(w);
            setMarkerAndPib(p);
            // SAVE CFG: FromSM over the display's markers and PiB, then saveConfig(file)
            SpectrumMonitor saved = SpectrumMonitor.FromSM(w.SA, p.Markers, p.PM ? p.PMFreq : -1, p.PM ? p.PMBw : -1);
            saved.PibTarget = -25;
            saved.PibDelta = 4;
            saved.SaveMode = "pib";
            saved.ResultsDir = _dir;
            string file = Path.Combine(_dir, "m.smmc");
            saved.saveConfig(file);

            p.Markers[0].set(Marker.None);
            p.PM = false;
            w.SA.StartFrequency = 2000000;
            w.SA.EndFrequency = 8000000;
            var changes = new List<string>();
            System.ComponentModel.PropertyChangedEventHandler listen = (s, e) => changes.Add(e.PropertyName);
            w.SA.PropertyChanged += listen;

            // LOAD CFG: FromFile(SA, file, null), then applyToSA(display)
            SpectrumMonitor loaded = SpectrumMonitor.FromFile(w.SA, file, null);
            loaded.applyToSA(p);
            w.SA.PropertyChanged -= listen;

            Assert.Same(loaded, w.SA.monitor);
            Assert.Contains("Monitor", changes);
            Assert.Same(p, loaded.SAPanel);
            Assert.Equal(Marker.FREQ, p.Markers[0].Type);
            Assert.InRange(p.Markers[0].LocationOnSpectrum.X, 2449750, 2450250);
            Assert.True(p.PM);
            Assert.Equal(2450000, p.PMFreq);
            Assert.Equal(10000, p.PMBw);
            Assert.Equal(2400000, w.SA.StartFrequency);
            Assert.Equal(2500000, w.SA.EndFrequency);
            Assert.Equal(-25, loaded.PibTarget);
            Assert.Equal(4, loaded.PibDelta);
            Assert.Equal("pib", loaded.SaveMode);
            // round trip: the loaded configuration writes the same text
            Assert.Equal(File.ReadAllText(file), loaded.saveConfig(null));
        }

        [Fact]
        public void EditCfg_SavesTheFieldsAsSmmcAndApplies()
        {
            SAMainWnd w = _live.W;
            SA_Display p = panel(w);
            setMarkerAndPib(p);
            string file = Path.Combine(_dir, "edited.smmc");
            using (SMMC_Editor ed = new SMMC_Editor(w.SA, p))
            {
                ed.Show();
                Func<string, Control> c = name => ed.Controls.Find(name, true)[0];
                c("PibTarget").Text = "-33";
                c("PibDelta").Text = "2";
                ((ComboBox)c("SaveMode")).SelectedItem = "all";
                ((NumericUpDown)c("SaveInterval")).Value = 60;
                ((NumericUpDown)c("MaxViolations")).Value = 3;
                ((CheckBox)c("SaveImages")).Checked = false;
                c("ResultsDir").Text = _dir;
                c("ConfigFile").Text = file;
                ((Button)c("Save")).PerformClick();
                Assert.False(ed.Visible);
            }
            SpectrumMonitor sm = w.SA.monitor;
            Assert.NotNull(sm);
            Assert.Equal(-33, sm.PibTarget);
            Assert.Equal("all", sm.SaveMode);
            Assert.Equal(60, sm.SaveInterval);
            Assert.Equal(3, sm.MaxViolations);
            Assert.False(sm.SaveImages);
            Assert.Equal(_dir, sm.ResultsDir);
            SpectrumMonitor again = SpectrumMonitor.FromFile(w.SA, file);
            Assert.Equal(sm.saveConfig(null), again.saveConfig(null));
        }

        // PiB target met with the carrier in the band, missed with it outside: failing sweeps are
        // counted and saved as _FAIL .scc/.jpg in today's folder, the first passing sweep after
        // them as _OK, and the results page that REPORT opens lists both.
        [Fact]
        public void MonitoringRun_PibTargetFailsAndPasses_SavesResultsAndWritesThePage()
        {
            SAMainWnd w = _live.W;
            SA_Display p = panel(w);
            setMarkerAndPib(p);
            waitFor(() => p.PiBValue != -1 && p.PiBValue > -40);
            SpectrumMonitor sm = SpectrumMonitor.FromSM(w.SA, p.Markers, p.PMFreq, p.PMBw);
            sm.PibTarget = (int)Math.Round(p.PiBValue);
            sm.PibDelta = 6;
            sm.SaveMode = "pib";
            sm.SaveInterval = 0;
            sm.SaveAtAlertEnd = true;
            sm.SaveImages = true;
            sm.ResultsDir = _dir;
            sm.applyToSA(p);

            // The first sweep after applyToSA restarts may be judged on a display still filling.
            waitFor(() => stat(sm, "Sweeps") >= 2);
            int fails0 = stat(sm, "PiB Fails"), sweeps = stat(sm, "Sweeps");
            waitFor(() => stat(sm, "Sweeps") >= sweeps + 3);
            Assert.Equal(fails0, stat(sm, "PiB Fails"));

            _dev.CarrierKhz = 2300000;
            waitFor(() => stat(sm, "PiB Fails") >= fails0 + 2);
            _dev.CarrierKhz = 2450000;
            string day = Path.Combine(_dir, DateTime.Now.ToString(SpectrumMonitor.DIR_FORMAT));
            waitFor(() => Directory.Exists(day) && Directory.GetFiles(day, "*_OK.scc").Length > 0);
            stopSaving(sm);

            string[] fails = Directory.GetFiles(day, "*_FAIL.scc");
            Assert.True(fails.Length >= 2);
            Assert.All(fails, f => Assert.True(File.Exists(f.Replace(".scc", ".jpg"))));
            Assert.Equal(stat(sm, "Files Saved"), Directory.GetFiles(day, "*.scc").Length);
            Assert.False(sm.LastSweepFailed);
            string page = readPage(sm);
            Assert.Contains(">FAIL<", page);
            Assert.Contains(">OK<", page);
            Assert.Contains(Path.GetFileName(fails[0]).Replace(".scc", ".jpg"), page);
        }

        // Save modes and the interval: "all" saves every sweep without a suffix, and no more often
        // than SaveInterval; "mask" saves failing sweeps with their worst violations, at most
        // MaxViolations of them; "pib" saves nothing for a mask failure.
        [Theory]
        [InlineData("all", 0, false)]
        [InlineData("all", 3600, false)]
        [InlineData("mask", 0, true)]
        [InlineData("pib", 0, true)]
        public void SaveModesAndInterval(string mode, int interval, bool failingMask)
        {
            SAMainWnd w = _live.W;
            SA_Display p = panel(w);
            if (failingMask)
                w.SA.setMask(new SCRefLine("flat -60 dBm", new[] { new Point(2400000, -60), new Point(2500000, -60) }, false));
            SpectrumMonitor sm = SpectrumMonitor.FromSM(w.SA, p.Markers, -1, -1);
            sm.SaveMode = mode;
            sm.SaveInterval = interval;
            sm.SaveImages = false;
            sm.SaveAtAlertEnd = false;
            sm.MaxViolations = 2;
            sm.ResultsDir = _dir;
            sm.applyToSA(p);
            waitFor(() => stat(sm, "Sweeps") >= 5);
            stopSaving(sm);

            string day = Path.Combine(_dir, DateTime.Now.ToString(SpectrumMonitor.DIR_FORMAT));
            string[] files = Directory.Exists(day) ? Directory.GetFiles(day, "*.scc") : new string[0];
            Assert.Empty(Directory.Exists(day) ? Directory.GetFiles(day, "*.jpg") : new string[0]);
            Assert.Equal(stat(sm, "Files Saved"), files.Length);
            if (failingMask)
                Assert.True(stat(sm, "Mask Fails") >= 5);
            else
                Assert.Equal(0, stat(sm, "Mask Fails"));
            string page = readPage(sm);
            string[] rows = page.Split(new[] { "<tr class=" }, StringSplitOptions.None).Skip(1).ToArray();
            Assert.Equal(files.Length, rows.Length);
            if (mode == "all")
            {
                Assert.All(files, f => Assert.DoesNotContain("_FAIL", f));
                if (interval == 0)
                    Assert.True(files.Length >= 4);
                else
                    Assert.Single(files);
            }
            else if (mode == "mask")
            {
                Assert.True(files.Length >= 4);
                Assert.All(files, f => Assert.EndsWith("_FAIL.scc", f));
                // the carrier peak (-30 dBm at 2450 MHz) is over the -60 dBm line at many points
                Assert.All(rows, r => Assert.Equal(2, Regex.Matches(r, " MHz: ").Count));
                Assert.Contains("2450", rows[0]);
            }
            else
                Assert.Empty(files);
        }

        [Fact]
        public void SmmcDroppedOnTheWindowOrGivenAtStart_IsApplied()
        {
            SAMainWnd w = _live.W;
            SA_Display p = panel(w);
            setMarkerAndPib(p);
            SpectrumMonitor sm = SpectrumMonitor.FromSM(w.SA, p.Markers, p.PMFreq, p.PMBw);
            sm.PibTarget = -21;
            sm.ResultsDir = _dir;
            string file = Path.Combine(_dir, "drop.smmc");
            sm.saveConfig(file);
            p.Markers[0].set(Marker.None);
            p.PM = false;

            var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            Ui.Call(w, "SAMainWnd_DragDrop", w, drop);
            Assert.NotNull(w.SA.monitor);
            Assert.Equal(-21, w.SA.monitor.PibTarget);
            Assert.Equal(Marker.FREQ, p.Markers[0].Type);
            Assert.True(p.PM);

            // the program's argument
            SAMainWnd started = new SAMainWnd(file, "");
            try
            {
                Assert.NotNull(started.SA.monitor);
                Assert.Equal(-21, started.SA.monitor.PibTarget);
                Assert.Same(panel(started), started.SA.monitor.SAPanel);
                Assert.Equal(Marker.FREQ, panel(started).Markers[0].Type);
                Assert.Equal(2450000, panel(started).PMFreq);
            }
            finally
            {
                started.SA.close();     // its device link, opened for the file, ends with the test
                started.Dispose();
            }
        }

        // A broken file throws, which LOAD CFG, a drop and the start-up report as "Failed to
        // import monitoring mode settings!".
        [Theory]
        [InlineData("")]
        [InlineData("PibTarget -30\n")]
        [InlineData("PibTarget=-30\nColour=red\n")]
        [InlineData("SaveInterval=soon\n")]
        [InlineData("SaveMode=sometimes\n")]
        public void BrokenSmmc_IsRefused(string text)
        {
            string file = Path.Combine(_dir, "broken.smmc");
            File.WriteAllText(file, text);
            TelnoZa sa = new TelnoZa(null, "127.0.0.1", "admin", "admin", COMServerType.Olimex, 1);
            Assert.ThrowsAny<Exception>(() => SpectrumMonitor.FromFile(sa, file, null));
            Assert.Null(sa.monitor);
        }
    }
}
