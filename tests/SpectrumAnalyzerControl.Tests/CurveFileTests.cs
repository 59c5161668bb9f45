/*
 * Builds curve and recording files byte by byte in three header layouts, writes them to a per-test
 * temporary folder, and drives TelnoZa, SCRefLine, SC_FILE_STATUS and the main window through
 * import, paging, overlay, masking, saving, caching and CSV conversion. Le, Be, Date, Cat and
 * Bytes fill headers at fixed offsets, V1, Sub3V2 and Eband assemble whole files from them, and
 * Sample picks one file by layout name. Each test starts from an offline TelnoZa or from a window
 * created on the UI thread through OnUi, and every window is released with Close. Tests that
 * change the static CACHE_DIR or LastFilePath put the old value back in a finally block.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeviceStandIn;
using SimpleSettings;
using Xunit;
using static SpectrumAnalyzerControl.Tests.Ui;

namespace SpectrumAnalyzerControl.Tests
{
    // Curve files written here from the byte layouts importFromFile reads, then read, saved,
    // overlaid, cached and opened the way the program does it.
    public class CurveFileTests : IDisposable
    {
        /// <summary>
        /// Shared timestamp for file headers and modification times. Date stores Year - 2000 in one
        /// byte and drops milliseconds, so any value used here must fall in 2000..2255 and be whole
        /// seconds.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2024, 5, 17, 12, 30, 0);
        /// <summary>
        /// The GUID makes the folder unique per instance, and xUnit creates a new instance for each
        /// test, so no two tests share files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "curves_" + Guid.NewGuid().ToString("N"));

        public CurveFileTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Recursive delete, so caches, CSVs and saved curves written under the folder go with it.
        /// </summary>
        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>
        /// Writes the low n bytes of v, least significant first; 8 * i binds tighter than the
        /// shift. Negative values come out in two's complement, e.g. -120 with n = 2 gives 0x88
        /// 0xFF.
        /// </summary>
        static void Le(byte[] b, int at, long v, int n) { for (int i = 0; i < n; i++) b[at + i] = (byte)(v >> 8 * i); }
        /// <summary>
        /// Two bytes, high byte first; anything above 16 bits is dropped, and -120 becomes 0xFF
        /// 0x88.
        /// </summary>
        static void Be(byte[] b, int at, int v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }
        /// <summary>
        /// Six bytes in the order year - 2000, month, day, hour, minute, second.
        /// </summary>
        static void Date(byte[] b, int at, DateTime t) { new byte[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second }.CopyTo(b, at); }
        static byte[] Cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }
        /// <summary>
        /// Keeps only the low byte of each value, so 0xce stays 206 and -60 becomes 0xC4.
        /// </summary>
        static byte[] Bytes(params int[] v) { return v.Select(x => (byte)x).ToArray(); }

        // Layout (c): 64-byte big-endian header, MHz, one signed byte per 500 kHz.
        static byte[] V1(int startMhz, int stopMhz, int markerMhz, DateTime t, params int[] levels)
        {
            byte[] h = new byte[64];
            // Start, stop and marker go in as MHz at offsets 0, 2 and 8.
            Be(h, 0, startMhz); Be(h, 2, stopMhz); Be(h, 8, markerMhz);
            Be(h, 16, 0xF800); Be(h, 20, -120); Be(h, 22, -20);
            // The timestamp sits at offset 40 of the 64-byte header.
            Date(h, 40, t);
            // No point count is written: the levels follow the header directly, one byte per
            // argument.
            return Cat(h, Bytes(levels));
        }

        // Layout (b): 0xAA 0x55, 128-byte little-endian header, kHz, level = -byte; RBW 1000, VBW 10.
        static byte[] Sub3V2(int start, int stop, int step, int marker, DateTime t, int[] data, int n = 0, int draw = 0, int rscMs = 0,
            int pibF = 0, int pibBw = 0, int maskStart = 0, int[] mask = null, int extra = 0)
        {
            // The extra bytes lie inside the header, between offset 128 and the data, and stay
            // zero.
            byte[] h = new byte[128 + extra];
            // The extra length fits in one byte at offset 2, so extra must stay below 256.
            h[0] = 0xAA; h[1] = 0x55; h[2] = (byte)extra;
            // Start and stop frequencies, in kHz, as 4-byte little-endian values.
            Le(h, 4, start, 4); Le(h, 8, stop, 4);
            // Offset 22 holds the draw count and offset 24 the marker frequency; a zero marker
            // gives a curve without one.
            Le(h, 18, -120, 2); Le(h, 20, -20, 2); Le(h, 22, draw, 2); Le(h, 24, marker, 4);
            Le(h, 28, pibBw, 4); Le(h, 32, pibF, 4);
            // Offset 36 is shared: it holds the mask start when a mask is given and the recording
            // interval otherwise. Offset 40 carries the mask length, or 0.
            Le(h, 36, mask != null ? maskStart : rscMs, 4); Le(h, 40, mask != null ? mask.Length : 0, 4);
            // For recordings, n is the number of points per trace, while data holds several traces
            // back to back; without n the whole data array counts as one trace.
            Le(h, 44, n > 0 ? n : data.Length, 4);
            // The step is written as two little-endian bytes at 48 and 49.
            h[48] = (byte)step; h[49] = (byte)(step >> 8); h[50] = 0x15; h[51] = 0x60;
            // The same timestamp is written twice, at 54 and 60.
            Date(h, 54, t); Date(h, 60, t);
            // Mask bytes follow the level bytes directly, in the same one-byte form.
            return Cat(h, Bytes(data), Bytes(mask ?? new int[0]));
        }

        // Layout (a): Eband worked example, 71,000..71,010 MHz, marker 71,005 MHz.
        static byte[] Eband()
        {
            byte[] h = new byte[64];
            // Frequencies here are in MHz, stored as 4-byte little-endian values.
            Le(h, 0, 71000, 4); Le(h, 4, 71010, 4); h[8] = h[9] = 0xAA; h[10] = h[11] = 0x55;
            Le(h, 12, 71005, 4); h[16] = 1; Le(h, 24, -120, 2); Le(h, 26, -20, 2); Le(h, 30, 10, 2);
            // In this layout the timestamp is at offset 52.
            Date(h, 52, T0);
            // Five levels spread over a 10 MHz span give the 2500 kHz step the import test
            // expects: 10,000 kHz / 4 intervals.
            return Cat(h, Bytes(0xce, 0xc9, 0xc4, 0xbf, 0xba));
        }

        // A carrier at 5,012,500 kHz (peak -30 dBm) over -90 dBm, 101 points of 250 kHz, with a
        // mask of -70 dBm outside 5,008,750..5,016,250 and insideDbm inside it.
        static byte[] V2WithMask(int insideDbm, int marker = 0, int pibF = 0, int pibBw = 0)
        {
            // A Gaussian bump: at i = 50 the byte is 90 - 60 = 30, read back as -30 dBm at
            // 5,000,000 + 50 * 250 = 5,012,500 kHz. Far from the centre the exponent goes to 0 and
            // the byte to 90, i.e. -90 dBm.
            int[] trace = Enumerable.Range(0, 101).Select(i => 90 - (int)(60 * Math.Exp(-Math.Pow((i - 50) / 6.0, 2)))).ToArray();
            // Indices 35..65 map to 5,008,750..5,016,250 kHz. The byte is -insideDbm, so passing
            // -25 stores 25, which is read back as a -25 dBm limit.
            int[] mask = Enumerable.Range(0, 101).Select(i => i >= 35 && i <= 65 ? -insideDbm : 70).ToArray();
            // The mask starts at the sweep start, so mask index i lines up with trace index i;
            // 25,000 kHz / 250 gives 100 intervals, i.e. 101 points.
            return Sub3V2(5000000, 5025000, 250, marker, T0, trace, pibF: pibF, pibBw: pibBw, maskStart: 5000000, mask: mask);
        }

        /// <summary>
        /// Any name other than the three listed, "V2" included, gets the masked curve with PiB
        /// 5,012,500 / 2000 and no marker.
        /// </summary>
        static byte[] Sample(string layout)
        {
            switch (layout)
            {
                // As signed bytes, 0xc4, 0xba and 0xb0 are -60, -70 and -80.
                case "V1": return V1(2400, 2401, 2400, T0, 0xc4, 0xba, 0xb0);
                // 0x3c..0x58 is 60..88 in steps of 7 and is read negated, as -60..-88.
                case "Sub3": return Sub3V2(2400000, 2401000, 250, 2400500, T0, new int[] { 0x3c, 0x43, 0x4a, 0x51, 0x58 });
                case "Eband": return Eband();
                default: return V2WithMask(-25, 0, 5012500, 2000);
            }
        }

        string Write(string name, byte[] data, DateTime? mtime = null)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, data);
            // A fixed modification time, T0 by default, keeps file times predictable across runs.
            File.SetLastWriteTime(path, mtime ?? T0);
            return path;
        }

        /// <summary>
        /// Every analyzer in these tests is built the same way, with a null first argument and a
        /// loopback address, and is used only for imports.
        /// </summary>
        static TelnoZa Offline() { return new TelnoZa(null, "127.0.0.1", "admin", "admin", COMServerType.Olimex, 1); }

        static int[] Ys(Point[] p) { return p.Select(x => x.Y).ToArray(); }

        [Theory]
        [InlineData("V1", 2400000, 2401000, 500, new int[] { -60, -70, -80 }, 2400000)]
        [InlineData("Sub3", 2400000, 2401000, 250, new int[] { -60, -67, -74, -81, -88 }, 2400500)]
        [InlineData("Eband", 71000000, 71010000, 2500, new int[] { -50, -55, -60, -65, -70 }, 71005000)]
        public void ImportFromFile_ReadsEachLayout(string layout, int start, int stop, int step, int[] levels, int marker)
        {
            TelnoZa sa = Offline();
            SCC_IMPORT c = sa.importFromFile("a.scc", Sample(layout), T0, "a.scc", true);

            Assert.Equal(layout, c.Family.ToString());
            // Expected X values step from start and are capped at stop; e.g. V1 gives 2,400,000,
            // 2,400,500 and 2,401,000 kHz.
            Assert.Equal(Enumerable.Range(0, levels.Length).Select(i => Math.Min(start + i * step, stop)), c.Points.Select(p => p.X));
            Assert.Equal(levels, Ys(c.Points));
            Assert.Equal(marker, c.MarkerFrequency);
            Assert.Equal(T0, c.SccTime);
            // Shown as the file holds it.
            Assert.True(sa.ImportedMode);
            // The analyzer's sweep settings are taken from the imported file.
            Assert.Equal(new float[] { start, stop, step }, new[] { sa.StartFrequency, sa.EndFrequency, sa.FrequencyStep });
            Assert.Equal(levels, Ys(sa.spectrumPoints));
        }

        [Theory]
        [InlineData("Sub3")]
        [InlineData("V2")]
        [InlineData("V1")]
        public void Recording_IsSplitIntoTraces_AndNotImportedTwice(string family)
        {
            int[] t1 = { 60, 61, 62, 63, 64 }, t2 = { 70, 71, 72, 73, 74 };
            byte[] rsc;
            if (family == "V1")
            {
                // The V1 trace separator: 16 filler bytes, then the second trace's timestamp, 2 s
                // later.
                byte[] sep = new byte[24];
                for (int i = 0; i < 16; i++) sep[i] = (byte)(110 + i);
                Date(sep, 16, T0.AddSeconds(2));
                // 2400..2402 MHz in 500 kHz steps gives 5 points, one per value of each trace;
                // negated values are written so they read back as -60.. and -70...
                rsc = Cat(V1(2400, 2402, 0, T0, t1.Select(v => -v).ToArray()), sep, Bytes(t2.Select(v => -v).ToArray()));
            }
            else if (family == "Sub3")   // an extra header, two traces and a third block past the trace count
                rsc = Sub3V2(2400000, 2401000, 250, 0, T0, t1.Concat(t2).Concat(t2).ToArray(), n: 5, draw: 2, rscMs: 4000, extra: 4);
            else                         // two traces, then the max- and min-hold blocks
                rsc = Sub3V2(5000000, 5001000, 250, 0, T0, t1.Concat(t2).Concat(t1).Concat(t2).ToArray(), n: 5, draw: 2, rscMs: 4000);

            TelnoZa sa = Offline();
            sa.importFromFile("rec.rsc", rsc, T0, "rec.rsc", true);
            // Each trace of a recording becomes its own import, named after the file with a
            // 1-based index in brackets.
            Assert.Equal(new[] { "rec.rsc [1]", "rec.rsc [2]" }, sa.ImportedFiles.Select(c => c.FileName));
            Assert.Equal(t1.Select(v => -v), Ys(sa.ImportedFiles[0].Points));
            Assert.Equal(t2.Select(v => -v), Ys(sa.ImportedFiles[1].Points));
            Assert.Equal(new[] { T0, T0.AddSeconds(2) }, sa.ImportedFiles.Select(c => c.SccTime));
            // Only the V2 layout fills max- and min-hold, from the third and fourth blocks.
            if (family == "V2")
                Assert.Equal(new[] { t1.Select(v => -v), t2.Select(v => -v) }, new[] { Ys(sa.maxHoldSpectrumPoints), Ys(sa.minHoldSpectrumPoints) });

            // Same name and time: skipped. A single curve likewise; another time imports it again.
            sa.importFromFile("rec.rsc", rsc, T0, "rec.rsc", true);
            sa.importFromFile("a.scc", Sample("Sub3"), T0, "a.scc", true);
            sa.importFromFile("a.scc", Sample("Sub3"), T0, "a.scc", true);
            // Two recording traces plus one a.scc make 3, since both repeats were skipped.
            Assert.Equal(3, sa.TotalImportCount);
            sa.importFromFile("a.scc", Sample("Sub3"), T0.AddHours(1), "a.scc", true);
            Assert.Equal(4, sa.TotalImportCount);
        }

        [Fact]
        public void PlainCurveEndingOffTheGrid_IsShown_AndTheLastCanBeRemoved()
        {
            TelnoZa sa = Offline();
            sa.importFromFile("a.scc", Sub3V2(2400000, 2401100, 250, 0, T0, new[] { 60, 61, 62, 63, 64 }), T0, "a.scc", true);
            // The end frequency stays at the file's stop, 100 kHz past the last whole 250 kHz
            // step.
            Assert.Equal(2401100f, sa.EndFrequency);
            Assert.Equal(new Point(2401100, -63), sa.spectrumPoints.Last());

            sa.removeActiveImport();
            // After the only import is removed, switching to index 1, which no longer exists,
            // leaves the list empty without throwing.
            sa.changeActiveFile(1);
            Assert.Empty(sa.ImportedFiles);
        }

        [Fact]
        public void EbandExport_StartsAtTheFirstPointOnTheGrid_AndLeavesTheTraceAsShown()
        {
            TelnoZa sa = Offline();
            sa.importFromFile("a.scc", Sample("V1"), T0, "a.scc", true);        // 500 kHz steps: the first and last are off the 2500 grid
            // After the 64-byte header only one level byte is exported: -70, the middle of the
            // three V1 points.
            Assert.Equal(new byte[] { unchecked((byte)-70) }, sa.exportToFileEband(float.NaN, float.NaN, float.NaN).Skip(64).ToArray());

            sa = Offline();
            sa.importFromFile("a.scc", Sample("Sub3"), T0, "a.scc", true);
            sa.importFromFile("v.scc", Sub3V2(2400000, 2401000, 250, 0, T0, new[] { 70, 71, 72, 73, 74 }), T0, "v.scc", true);
            sa.calculateOverlay(SCCCompilerType.Overlay);
            int[] shown = Ys(sa.spectrumPoints);
            sa.exportToFileEband(float.NaN, float.NaN, float.NaN);
            // Exporting must leave the displayed overlay points unchanged.
            Assert.Equal(shown, Ys(sa.spectrumPoints));
        }

        [Fact]
        public void EmbeddedMask_IsShownWithPassOrFail()
        {
            TelnoZa sa = Offline();
            sa.importFromFile("pass.scc", V2WithMask(-25), T0, "pass.scc", true);
            sa.importFromFile("fail.scc", V2WithMask(-45), T0, "fail.scc", true);

            // The mask comes from the active curve's file, and its name is "FROM " plus that
            // file's name.
            SCRefLine mask = sa.RefLine;
            Assert.True(mask.Visible && mask.Embedded);
            Assert.Equal("FROM pass.scc", mask.Name);
            Assert.Equal(new Point(5000000, -70), mask.CompiledPoints[0]);
            Assert.Equal(new Point(5012500, -25), mask.CompiledPoints[50]);
            // The -30 dBm peak is 5 dB under the -25 limit, so the curve passes with delta -5.
            Assert.True(mask.isPassing(sa.spectrumPoints, (int)sa.FrequencyStep));
            Assert.Equal(-5, mask.MaskSpectrumDelta);

            // Switching the active file also switches the mask; fail.scc's -45 limit sits 15 dB
            // under the -30 peak.
            sa.changeActiveFile(1);
            Assert.Equal("FROM fail.scc", sa.RefLine.Name);
            Assert.False(sa.RefLine.isPassing(sa.spectrumPoints, (int)sa.FrequencyStep));
            Assert.Equal(15, sa.RefLine.MaskSpectrumDelta);
            // Rows sorted by Delta, largest first; the worst is the peak at 5,012,500 kHz, stored
            // as a float.
            DataRow top = sa.RefLine.getMaskViolations(sa.spectrumPoints, sa.FrequencyStep).Select("", "[Delta] DESC")[0];
            Assert.Equal(new object[] { 5012500f, 15 }, top.ItemArray);
        }

        [Theory]
        [InlineData("V1", 2401000f, 2400000f, 1000f)]
        [InlineData("Sub3", 2400750f, 2400500f, 250f)]
        [InlineData("Eband", 71005000f, float.NaN, float.NaN)]
        [InlineData("V2", float.NaN, 5012500f, 2000f)]
        public void SavedScc_OpensAgainWithItsPointsMarkerPibAndMask(string layout, float marker, float pibF, float pibBw)
        {
            TelnoZa sa = Offline();
            SCC_IMPORT first = sa.importFromFile("in.scc", Sample(layout), T0, "in.scc", true);
            string path = Path.Combine(_dir, "out.scc");
            // Saving returns true on success; NaN for the marker or PiB means none is written.
            Assert.True(sa.writeSccFile(path, marker, pibF, pibBw));

            // A fresh analyzer reopens the saved file, so nothing carries over from the first
            // import.
            SCC_IMPORT again = Offline().importFromFile("out.scc", File.ReadAllBytes(path), T0, path, true);
            Assert.Equal(first.Family, again.Family);
            Assert.Equal(first.Points, again.Points);
            if (float.IsNaN(marker))
                Assert.True(again.MarkerFrequency <= 0);
            else
                Assert.Equal(marker, again.MarkerFrequency);
            Assert.Equal(new[] { pibF, pibBw }, new[] { again.PiBFreq, again.PiBBw });
            // The mask points survive the save; files without a mask give null on both sides,
            // which compares equal.
            Assert.Equal(first.RefLine?.Points, again.RefLine?.Points);
        }

        [Fact]
        public void Mask_IsPlacedOnTheSweepGrid_TestsTheTrace_AndIsReadFromItsFile()
        {
            // Relative: a 1 MHz wide pass band at the placement level, 60 dB lower outside it.
            SCRefLine mask = new SCRefLine("M", new[] { new Point(-1000, -60), new Point(-500, -60), new Point(-500, 0), new Point(500, 0), new Point(500, -60), new Point(1000, -60) }, true);
            // Placed at 2,400,000 kHz and -30 dBm on a 250 kHz grid within 2,398,000..2,402,000.
            mask.compile(2398000, 2402000, 2400000, -30, 250, SC_Device.None);
            Assert.Equal(new Point(2400000, -30), mask.LocationOnSpectrum);
            // The mask's ±1000 kHz around the placement becomes 2,399,000..2,401,000, i.e. 9
            // points at 250 kHz.
            Assert.Equal(Enumerable.Range(0, 9).Select(i => 2399000 + 250 * i), mask.CompiledPoints.Select(p => p.X));
            // Relative levels are shifted by the placement level: -60 + -30 = -90 outside, 0 + -30
            // = -30 over 2,399,500..2,400,500.
            Assert.Equal(new[] { -90, -90, -30, -30, -30, -30, -30, -90, -90 }, Ys(mask.CompiledPoints));

            // 17 points covering the sweep, all at -95 except 2,400,000 kHz (i = 8) at -28, 2 dB
            // over the -30 limit.
            Point[] trace = Enumerable.Range(0, 17).Select(i => new Point(2398000 + 250 * i, i == 8 ? -28 : -95)).ToArray();
            trace[0].Y = 0;                                     // outside the mask: not tested
            Assert.False(mask.isPassing(trace, 250));
            // The delta is the largest trace-minus-mask over the points tested; elsewhere the
            // trace sits 5 or 65 dB under.
            Assert.Equal(2, mask.MaskSpectrumDelta);
            Assert.Equal(new object[] { 2400000f, 2 }, mask.getMaskViolations(trace, 250).Rows.Cast<DataRow>().Single().ItemArray);
            trace[8].Y = -31;
            Assert.True(mask.isPassing(trace, 250));
            // At -31 the worst point is 1 dB under, and passing results report a negative delta.
            Assert.Equal(-1, mask.MaskSpectrumDelta);

            // Absolute: placed at its own centre with level 0, it stays where it was drawn.
            SCRefLine abs = new SCRefLine("A", new[] { new Point(2399000, -40), new Point(2401000, -40) }, false);
            abs.compile(2398000, 2402000, abs.MaskCenterFreq, 0, 500, SC_Device.None);
            // An absolute mask is resampled at the 500 kHz step over its drawn range only.
            Assert.Equal(new[] { 2399000, 2399500, 2400000, 2400500, 2401000 }, abs.CompiledPoints.Select(p => p.X));

            string path = Path.Combine(_dir, "m.mask");
            mask.save(path);
            SCRefLine read = SCRefLine.LoadRefLine(null, path);
            Assert.Equal(new object[] { "M", true }, new object[] { read.Name, read.IsRelative });
            Assert.Equal(mask.Points, read.Points);
            File.WriteAllText(path, "Name=bad\r\nRelative=false\r\n12 x\r\n");
            // A file whose point line cannot be parsed gives null rather than a partial mask.
            Assert.Null(SCRefLine.LoadRefLine(null, path));
        }

        /// <summary>
        /// Disposes the form, then closes its analyzer.
        /// </summary>
        static void Close(SAMainWnd w) { w.Dispose(); w.SA.close(); }

        [Fact]
        public void LocalCache_KeepsNewAndAllFiles_AndImportLocalOpensThem()
        {
            // CACHE_DIR is static and read by other code, so it is saved here and restored in
            // finally.
            string cache = SAMainWnd.CACHE_DIR, drive = Path.Combine(_dir, "drive");
            SAMainWnd.CACHE_DIR = Path.Combine(_dir, "cache");
            try
            {
                Directory.CreateDirectory(Path.Combine(drive, "SPECTRUM"));
                File.WriteAllBytes(Path.Combine(drive, "a.scc"), Sample("Sub3"));
                // .scc files at the drive root and in SPECTRUM are both picked up, while notes.txt
                // is skipped.
                File.WriteAllBytes(Path.Combine(drive, "SPECTRUM", "b.scc"), Sample("V1"));
                File.WriteAllText(Path.Combine(drive, "notes.txt"), "");
                // The cache folder is new and empty, so no cached devices are found.
                Assert.Empty(SC_FILE_STATUS.getLocalCache());

                SC_FILE_STATUS s = new SC_FILE_STATUS("SC2-8", "000123", drive);
                s.sync();
                // On the first sync every file found counts as new.
                Assert.Equal(new[] { "a.scc", "b.scc" }, s.NewFiles.Select(Path.GetFileName).OrderBy(n => n));
                // AllFiles is sorted by name and holds the same entries as NewFiles.
                Assert.Equal(s.NewFiles.OrderBy(n => n), s.AllFiles);
                Assert.True(File.Exists(s.AllFiles[0]));

                // The next run: the device is found in the cache, nothing on its drive is new.
                SC_FILE_STATUS next = SC_FILE_STATUS.getLocalCache().Single();
                Assert.Contains("000123", next.ToString());
                next.Drive = drive;
                next.sync();
                Assert.Empty(next.NewFiles);
                Assert.Equal(2, next.AllFiles.Count);
                // Each name is quoted and the results are joined without a separator, the same
                // form the SAMainWnd constructor is given elsewhere here.
                Assert.Equal("\"x\"\"y\"", next.getFileString(new[] { "x", "y" }));

                OnUi(() =>
                {
                    foreach (string handler in new[] { "openMainWndViewer", "openMainWndViewerAll" })
                    {
                        StartupDialog dlg = new StartupDialog();
                        // Get and Call reach private members by name, so renaming those members
                        // breaks these calls.
                        ComboBox local = (ComboBox)Get(dlg, "_chLocalDevices");
                        local.Items.Add(s);
                        local.SelectedIndex = 0;
                        Call(dlg, handler, null, EventArgs.Empty);
                        // Exactly one viewer may be open; Close at the end of each pass keeps the
                        // next pass's Single from failing.
                        SAMainWnd main = Application.OpenForms.OfType<SAMainWnd>().Single();
                        Assert.Equal(2, main.SA.TotalImportCount);
                        Assert.True(main.SA.ImportedMode);
                        Close(main);
                        dlg.Dispose();
                    }
                });
            }
            finally { SAMainWnd.CACHE_DIR = cache; }
        }

        [Fact]
        public void StartedWithFiles_ImportsThem_AndConvertWritesOneCsvPerCurveOrRecording()
        {
            string a = Write("a.scc", Sample("Sub3")), b = Write("b.scc", V2WithMask(-25, 5010000));
            // Ten bytes with n = 5 give a recording of two traces.
            string r = Write("r.rsc", Sub3V2(2400000, 2401000, 250, 0, T0, Enumerable.Repeat(64, 10).ToArray(), n: 5, draw: 2, rscMs: 2000));
            string xr = Write("xr.rsc", File.ReadAllBytes(r));
            string csvDir = Path.Combine(_dir, "csv"), last = AppSettings.LastFilePath;
            Directory.CreateDirectory(csvDir);
            // The converted CSVs are written to LastFilePath, which is pointed at csvDir and
            // restored afterwards.
            AppSettings.LastFilePath = csvDir;
            try
            {
                OnUi(() =>
                {
                    // An empty second argument only imports the files; ".scc" or ".rsc" writes
                    // CSVs for files of that kind.
                    SAMainWnd w = new SAMainWnd("\"" + a + "\"\"" + b + "\"", "");
                    Assert.Equal(new[] { "a.scc", "b.scc" }, w.SA.ImportedFiles.Select(c => c.FileName));
                    Close(w);

                    Close(new SAMainWnd("\"" + a + "\"\"" + b + "\"", ".scc"));
                    // r.rsc is a part of xr.rsc's name, yet a group of its own.
                    Close(new SAMainWnd("\"" + xr + "\"\"" + r + "\"", ".rsc"));
                });
                string[] csv = Directory.GetFiles(csvDir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(4, csv.Length);
                Assert.StartsWith("a.scc_", csv[0]);
                Assert.StartsWith("b.scc_", csv[1]);
                Assert.StartsWith("r.rsc_", csv[2]);
                Assert.StartsWith("xr.rsc_", csv[3]);
                string[] rows = File.ReadAllLines(Path.Combine(csvDir, csv[0]));
                // Row 1 is the header, with frequencies in MHz to three decimals; row 0 precedes
                // it.
                Assert.Equal("file name,time,trace,2400.000,2400.250,2400.500,2400.750,2401.000", rows[1]);
                // The time appears as T0's string form in the current culture.
                Assert.Equal("\"a.scc\",\"" + T0 + "\",\"normal\",-60,-67,-74,-81,-88", rows[2]);
                // Two lines before the data, then one row per trace of the recording.
                Assert.Equal(4, File.ReadAllLines(Path.Combine(csvDir, csv[2])).Length);   // both traces

                // With an overlay each group, a recording's traces or a curve, keeps its own file.
                Array.ForEach(Directory.GetFiles(csvDir), File.Delete);
                OnUi(() =>
                {
                    SAMainWnd w = new SAMainWnd("\"" + r + "\"\"" + a + "\"", "");
                    w.SA.calculateOverlay(SCCCompilerType.Overlay);
                    // After the overlay, the recording's two traces and the single curve are
                    // written to one file per group.
                    Call(w, "rsc_csv");
                    Close(w);
                });
                csv = Directory.GetFiles(csvDir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(2, csv.Length);
                Assert.StartsWith("a.scc_", csv[0]);
                Assert.Equal("\"a.scc\"", File.ReadAllLines(Path.Combine(csvDir, csv[0]))[2].Split(',')[0]);
                Assert.Equal(4, File.ReadAllLines(Path.Combine(csvDir, csv[1])).Length);
            }
            finally { AppSettings.LastFilePath = last; }
        }

        [Fact]
        public void ImportBrowser_PagesRemovesAndTakesDrops_RestoringMarkerAndPib()
        {
            string a = Write("a.scc", Sample("Sub3")), b = Write("b.scc", V2WithMask(-25, 0, 5012500, 2000));
            string c = Write("c.scc", V2WithMask(-45, 5010000));
            OnUi(() =>
            {
                SAMainWnd w = new SAMainWnd("\"" + a + "\"", "");
                w.Show();
                SA_Display d = (SA_Display)Get(w, "_spectrumPanel");
                TelnoZa sa = w.SA;
                DataObject drop = new DataObject(DataFormats.FileDrop, new[] { b, c });
                // The dropped files are imported after a.scc, and the newest becomes active.
                Call(w, "SAMainWnd_DragDrop", w, new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                Assert.Equal(3, sa.TotalImportCount);
                Assert.Equal(2, sa.ActiveImportId);                 // the newest is shown

                Call(w, "previousFileClick", null, EventArgs.Empty);
                Assert.Equal(1, sa.ActiveImportId);
                // Going back to b.scc restores its PiB of 5,012,500 / 2000 and no marker.
                Assert.Equal(new object[] { true, 5012500, 2000 }, new object[] { d.PM, d.PMFreq, d.PMBw });
                Assert.Equal(Marker.None, d.Markers[0].Type);
                Call(w, "nextFileClick", null, EventArgs.Empty);
                // c.scc restores its frequency marker at 5,010,000 and switches PiB off.
                Assert.Equal(new object[] { Marker.FREQ, 5010000, false }, new object[] { d.Markers[0].Type, d.Markers[0].LocationOnSpectrum.X, d.PM });
                Call(w, "nextFileClick", null, EventArgs.Empty);    // wraps round
                Assert.Equal(0, sa.ActiveImportId);
                Assert.Equal(2400500, d.Markers[0].LocationOnSpectrum.X);

                // One wheel notch back moves from index 0 to the last import.
                Call(w, "SAMainWnd_MouseWheel", w, new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
                Assert.Equal(2, sa.ActiveImportId);
                Call(w, "SAMainWnd_KeyDown", w, new KeyEventArgs(Keys.Right));
                // Holding Right pages on while messages are pumped; the wait allows up to 5 s to
                // reach index 0.
                Assert.True(DeviceFixture.WaitFor(() => { Application.DoEvents(); return sa.ActiveImportId == 0; }, 5000));
                // Releasing the key stops the paging.
                Call(w, "SAMainWnd_KeyUp", w, new KeyEventArgs(Keys.Right));

                // Removes the active import, a.scc at index 0.
                Call(w, "_bRemoveImport_Click", null, EventArgs.Empty);
                Assert.Equal(new[] { "b.scc", "c.scc" }, sa.ImportedFiles.Select(f => f.FileName));

                // OPEN SCC, dropping the earlier imports: cleared, then loaded as the first file.
                sa.clearImports();
                Call(w, "loadScc", a, true);
                Assert.Equal(new[] { "a.scc" }, sa.ImportedFiles.Select(f => f.FileName));
                Close(w);
            });
        }

        [Fact]
        public void Overlay_OfTheImports_IsRefusedWithOneCurve()
        {
            string a = Write("a.scc", V2WithMask(-25)), b = Write("b.scc", V2WithMask(-45));
            OnUi(() =>
            {
                SAMainWnd w = new SAMainWnd("\"" + a + "\"", "");
                // The overlay button is the second control of the fourth second-level menu panel.
                Control overlay = ((Panel[])Get(w, "_level2Menu"))[3].Controls[1];
                // An overlay needs at least two imports, so the button stays disabled with one.
                Assert.False(overlay.Enabled);
                Call(w, "loadScc", b, false);
                Assert.True(overlay.Enabled);

                Call(w, "level_2_settings_click", overlay, EventArgs.Empty);
                Assert.Equal(2, w.SA.Overlay.CurveCount);
                // The overlay has 101 points, one per frequency, each holding both curves' levels:
                // here -90 twice.
                Assert.Equal(101, w.SA.Overlay.Overlay.Count);
                Assert.Equal(new[] { -90, -90 }, Ys(w.SA.Overlay.Overlay[0].Points));
                ((SA_Button)overlay).setSelected(true, true);
                // Clicking a selected overlay button again removes the overlay.
                Call(w, "level_2_settings_click", overlay, EventArgs.Empty);
                Assert.Null(w.SA.Overlay);
                Close(w);
            });
        }
    }
}
