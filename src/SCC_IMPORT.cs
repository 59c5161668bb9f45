/*
 * Holds one spectrum curve with the settings it was taken with, built either from values parsed
 * from a file or from the live analyzer, and writes it back as a binary .scc image. Levels are
 * kept with the level offset removed; the writers add it back where their layout stores absolute
 * levels. exportToFile picks one of three layouts by family. Each writer sizes a byte array, fills
 * a fixed header, writes trace bytes from offset 128 or 64 and, when a mask exists, writes mask
 * bytes after the trace. Small helpers turn frequencies into sample indexes and pack integers,
 * dates and clamped levels.
 */
using System;
using System.Drawing;
using System.Linq;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// One curve: read from a .scc/.rsc file by TelnoZa.importFromFile, or taken from the live
    /// state to be written as .scc. Levels in Points and the hold arrays are stored without the
    /// level offset (Offset), which the display adds back.
    /// </summary>
    public class SCC_IMPORT
    {
        public string FileName { get; private set; }
        public string FullSccPath { get; private set; }
        public DateTime DateModified { get; private set; }
        public DateTime SccTime { get; private set; }
        /// <summary>
        /// NaN means no position is known.
        /// </summary>
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
        public double Altitude { get; set; } = double.NaN;
        public bool DontUpdateGeotag { get; set; }

        public SpectrumFamily Family { get; private set; }
        public SC_Device Device { get; private set; }
        public float FreqStep { get; private set; }
        public RBW RBW { get; private set; }
        public VBW VBW { get; private set; }
        public Detector Det { get; private set; }
        public int Attenuation { get; private set; }
        public int Gain { get; private set; }
        public int LNa { get; private set; }
        public int Offset { get; private set; }
        public int MinL { get; private set; }
        public int MaxL { get; private set; }
        public int DrawNumber { get; private set; }
        public int MaxDrawNumber { get; private set; }
        public SCCImportTrace TraceType { get; private set; }

        public Point[] Points { get; private set; }
        public Point[] MaxHoldPoints { get; private set; }
        public Point[] MinHoldPoints { get; private set; }

        // 0 or -1 = no marker; NaN = no power-in-band band.
        public float MarkerFrequency { get; private set; } = -1;
        public float PiBFreq { get; private set; }
        public float PiBBw { get; private set; }
        // The mask stored with the curve (absolute points), null when there is none.
        public SCRefLine RefLine { get; private set; }

        /// <summary>A curve with a marker and no hold traces.</summary>
        public SCC_IMPORT(string name, SpectrumFamily family, float step, RBW rbw, VBW vbw, int att, int gain, int lna, string fullPath, DateTime created,
            Point[] trace, int offset, float markerFreq, int drawNumber, int maxDrawNumber, DateTime termDate, Point[] mask, float pibF, float pibBw,
            SCCImportTrace traceType, SC_Device device, Detector det, int minL, int maxL)
            : this(name, family, step, rbw, vbw, att, gain, lna, fullPath, created, trace, new Point[0], new Point[0], offset, drawNumber, maxDrawNumber,
                termDate, mask, pibF, pibBw, device, det, traceType, minL, maxL)
        {
            // Set after the chained constructor runs, which leaves it at -1.
            MarkerFrequency = markerFreq;
        }

        /// <summary>A curve with max/min hold traces and no marker.</summary>
        public SCC_IMPORT(string name, SpectrumFamily family, float step, RBW rbw, VBW vbw, int att, int gain, int lna, string fullPath, DateTime created,
            Point[] trace, Point[] max, Point[] min, int offset, int drawNumber, int maxDrawNumber, DateTime termDate, Point[] mask, float pibF, float pibBw,
            SC_Device device, Detector det, SCCImportTrace traceType, int minL, int maxL)
        {
            FileName = name;
            FullSccPath = fullPath;
            DateModified = created;
            // A file without a valid date is timed by its modification time.
            SccTime = termDate != DateTime.MinValue ? termDate : created;
            Family = family;
            FreqStep = step;
            RBW = rbw;
            VBW = vbw;
            Attenuation = att;
            Gain = gain;
            LNa = lna;
            Points = trace;
            MaxHoldPoints = max;
            MinHoldPoints = min;
            Offset = offset;
            DrawNumber = drawNumber;
            MaxDrawNumber = maxDrawNumber;
            PiBFreq = pibF;
            PiBBw = pibBw;
            Device = device;
            Det = det;
            TraceType = traceType;
            MinL = minL;
            MaxL = maxL;
            // Mask points are kept absolute (relative flag false) and named after the file.
            if (mask != null && mask.Length > 0)
                RefLine = new SCRefLine("FROM " + name, mask, false);
        }

        /// <summary>The curve on show (live or imported) with its settings, for saving.</summary>
        public SCC_IMPORT(TelnoZa sa, float pibFreq, float pibBw)
        {
            FileName = "";
            FullSccPath = "";
            DateModified = SccTime = DateTime.Now;
            // Enum.Parse throws when sa.Family is not a SpectrumFamily name.
            Family = (SpectrumFamily)Enum.Parse(typeof(SpectrumFamily), sa.Family);
            Device = sa.CurrentDevice;
            FreqStep = sa.FrequencyStep;
            RBW = (RBW)sa.ResolutionBandwidth;
            VBW = (VBW)sa.VideoBandwidth;
            Det = sa.Detect_mode;
            Attenuation = sa.Attenuation;
            Gain = sa.Gain;
            LNa = sa.Lna;
            Offset = sa.RefOffset;
            MinL = (int)sa.MinimumPower;
            MaxL = (int)sa.MaximumPower;
            PiBFreq = pibFreq;
            PiBBw = pibBw;

            // Without averaging the live array is used directly; withoutOffset below still
            // produces a new array.
            Point[] trace = sa.spectrumPoints;
            // Averaging as the display does it: the stored sweeps and the current one.
            if (!sa.ImportedMode && sa.SampleCount > 1 && sa.avgStack.Count > 0)
            {
                // Null slots are dropped, so they neither add zero nor count towards the divisor.
                Point[][] stack = sa.avgStack.ToArray().Where(p => p != null).ToArray();
                trace = new Point[sa.spectrumPoints.Length];
                for (int i = 0; i < trace.Length; i++)
                    trace[i] = new Point(sa.spectrumPoints[i].X, (stack.Sum(p => p[i].Y) + sa.spectrumPoints[i].Y) / (stack.Length + 1));
            }
            Points = withoutOffset(trace);
            MaxHoldPoints = withoutOffset(sa.maxHoldSpectrumPoints);
            MinHoldPoints = withoutOffset(sa.minHoldSpectrumPoints);

            TraceType = SCCImportTrace.Normal;
            DrawNumber = sa.avgStack.Count;
            MaxDrawNumber = sa.SampleCount;
            // Hold mode wins over averaging: with hold on, the type is MaxHold or MinMaxHold even
            // when SampleCount > 1, and DrawNumber counts hold sweeps instead.
            if (sa.HoldMode == ValueHoldMode.MaxHold || sa.HoldMode == ValueHoldMode.MinMaxHold)
            {
                TraceType = sa.HoldMode == ValueHoldMode.MaxHold ? SCCImportTrace.MaxHold : SCCImportTrace.MinMaxHold;
                DrawNumber = sa.HoldSampleCount;
            }
            else if (sa.SampleCount > 1)
                TraceType = SCCImportTrace.Average;

            // The compiled points are stored as an absolute mask, so a relative mask is saved
            // where it currently stands.
            if (sa.RefLine != null && sa.RefLine.Visible && sa.RefLine.CompiledPoints.Length > 0)
                RefLine = new SCRefLine(sa.RefLine.Name, sa.RefLine.CompiledPoints, false);
        }

        private Point[] withoutOffset(Point[] pts)
        {
            // For example, Offset 10 turns a displayed -70 into -80.
            return pts.Select(p => new Point(p.X, p.Y - Offset)).ToArray();
        }

        public string getDeviceInfoString()
        {
            // RBW and VBW are cast to their numeric values, written in kHz.
            return (Device != SC_Device.None ? Device.ToString() : Family.ToString()) + ", RBW " + (int)RBW + " kHz, VBW " + (int)VBW + " kHz, " + Det;
        }

        #region writing

        /// <summary>
        /// The curve as a .scc file in the layout of its family (see TelnoZa.importFromFile):
        /// Eband, Sub3/V2 (0xAA 0x55), or V1 for the rest. endFreq is the stop frequency (kHz);
        /// NaN marker or PiB values are written as absent.
        /// </summary>
        public byte[] exportToFile(float marker, float pibFreq, float pibBw, int endFreq)
        {
            // Every family other than Eband, Sub3 and V2 gets the V1 layout.
            if (Family == SpectrumFamily.Eband)
                return writeEband(marker, pibFreq, pibBw, endFreq);
            if (Family == SpectrumFamily.Sub3 || Family == SpectrumFamily.V2)
                return writeSub3V2(marker, pibFreq, pibBw, endFreq);
            return writeV1(marker, pibFreq, pibBw, endFreq);
        }

        private byte[] writeSub3V2(float marker, float pibFreq, float pibBw, int stop)
        {
            // This layout stores the exact kHz of the first point and of endFreq, not values
            // rounded to MHz.
            int start = Points[0].X, n = Points.Length, step = (int)FreqStep;
            // Min/max hold writes three n-byte blocks: main, then max, then min.
            int blocks = TraceType == SCCImportTrace.MinMaxHold ? 3 : 1;
            // The mask follows the trace where the reader looks for it; it would overlap hold blocks.
            Point[] mask = RefLine != null && blocks == 1 ? RefLine.Points : new Point[0];
            // The mask starts one past the trace length derived from the span: start 5000, stop
            // 6000 and step 10 give 128 + 100 + 1 = 229.
            int maskAt = 128 + (int)Math.Round((float)(stop - start) / step) + 1;
            // Large enough for all trace blocks and, when present, the mask.
            byte[] b = new byte[Math.Max(128 + n * blocks, mask.Length > 0 ? maskAt + mask.Length : 0)];

            b[0] = 0xAA;
            b[1] = 0x55;
            le(b, 4, start, 4);
            le(b, 8, stop, 4);
            // An average of 2, 4, 8 or 16 sweeps maps to 5, 6, 7 or 8; any other count maps to 0.
            b[12] = (byte)(TraceType == SCCImportTrace.MaxHold ? 2 : TraceType == SCCImportTrace.MinMaxHold ? 3 : TraceType == SCCImportTrace.Average ? avgCode(5) : 0);
            le(b, 16, Offset, 2);
            le(b, 18, MinL, 2);
            le(b, 20, MaxL, 2);
            le(b, 22, DrawNumber, 2);
            // The marker in kHz is truncated to a whole number; NaN writes 0.
            le(b, 24, float.IsNaN(marker) ? 0 : (long)marker, 4);
            // The PiB band is written only when both values are present; otherwise those bytes
            // stay zero.
            if (!float.IsNaN(pibFreq) && !float.IsNaN(pibBw))
            {
                le(b, 28, (long)pibBw, 4);
                le(b, 32, (long)pibFreq, 4);
            }
            le(b, 44, n, 4);
            b[48] = (byte)step;
            // Bits 8-11 of the step go into the low nibble, the detector into bits 4-5, and LNA on
            // sets 0x40: step 300 (0x12C) gives b[48] = 44 and a low nibble of 1.
            b[49] = (byte)(((step >> 8) & 0x0F) | ((int)Det & 3) << 4 | (LNa != 0 ? 0x40 : 0));
            // Bits 0-2 hold the RBW index plus one (10 kHz is 1, 1000 kHz is 5, any other value
            // 0); bits 3-5 hold the VBW index (1 kHz is 0, 100 kHz is 4); bits 6-7 hold
            // attenuation bits 0-1.
            b[50] = (byte)((Array.IndexOf(new int[] { 10, 30, 100, 300, 1000 }, (int)RBW) + 1) & 7
                | (Array.IndexOf(new int[] { 1, 3, 10, 30, 100 }, (int)VBW) & 7) << 3 | (Attenuation & 3) << 6);
            // Attenuation bits 2-4 go in the low three bits, then gain plus 12 in five bits, so
            // gain 0 stores 12.
            b[51] = (byte)((Attenuation >> 2) & 7 | ((Gain + 12) & 0x1F) << 3);
            // The same timestamp is written at both places.
            date(b, 54, SccTime);
            date(b, 60, SccTime);

            for (int i = 0; i < n; i++)
            {
                if (TraceType == SCCImportTrace.MaxHold)
                    b[128 + i] = ub(-MaxHoldPoints[i].Y);
                else
                    b[128 + i] = ub(Attenuation - Gain - Points[i].Y);
                if (blocks == 3)
                {
                    b[128 + n + i] = ub(-MaxHoldPoints[i].Y);
                    b[128 + 2 * n + i] = ub(-MinHoldPoints[i].Y);
                }
            }
            if (mask.Length > 0)
            {
                // The reference is the highest mask level clamped into 0..255, and each point is
                // stored as its distance below it: levels -40 and -60 give reference 0 and bytes
                // 40 and 60.
                int maskRef = Math.Min(255, Math.Max(0, mask.Max(p => p.Y)));
                le(b, 36, mask[0].X, 4);
                le(b, 40, mask.Length, 4);
                b[52] = (byte)maskRef;
                for (int i = 0; i < mask.Length; i++)
                    b[maskAt + i] = ub(maskRef - mask[i].Y);
            }
            return b;
        }

        private byte[] writeEband(float marker, float pibFreq, float pibBw, int stop)
        {
            // Fixed 2.5 MHz sampling, independent of FreqStep; levelAt picks the nearest stored
            // point for each sample.
            const int step = 2500;
            // Start and stop are truncated to whole MHz.
            int startMhz = Points[0].X / 1000, spanMhz = stop / 1000 - startMhz;
            int start = startMhz * 1000, span = spanMhz * 1000;
            // An extra sample is added when the span is not a multiple of the step: a span of 5001
            // MHz gives 2000 + 1 + 1 = 2002 samples, the last one at the stop.
            int n = span / step + 1 + (span % step != 0 ? 1 : 0);
            int mStart = 0, mEnd = 0, mCount = 0;
            if (RefLine != null)
            {
                mStart = (int)Math.Ceiling(RefLine.MaskMinFreq / 1000);
                mEnd = (int)Math.Floor(RefLine.MaskMaxFreq / 1000);
                // The mask runs from the rounded-up minimum to the rounded-down maximum in MHz,
                // sampled every step; an empty range writes no mask.
                mCount = mEnd >= mStart ? (mEnd - mStart) * 1000 / step + 1 : 0;
            }
            int maskAt = 64 + (int)Math.Round((float)span / step) + 1;
            byte[] b = new byte[Math.Max(64 + n, mCount > 0 ? maskAt + mCount : 0)];

            le(b, 0, startMhz, 4);
            le(b, 4, startMhz + spanMhz, 4);
            b[8] = b[9] = 0xAA;
            // 0x55 for starts at or above 70 000 000 kHz, 0xCC otherwise.
            b[10] = b[11] = (byte)(start >= 70000000 ? 0x55 : 0xCC);
            // The layout holds either a marker or a power-in-band band.
            if (!float.IsNaN(marker) && float.IsNaN(pibFreq))
            {
                // The marker is rounded to whole MHz; byte 16 flags it as present.
                le(b, 12, (long)Math.Round(marker / 1000), 4);
                b[16] = 1;
            }
            else if (!float.IsNaN(pibFreq) && !float.IsNaN(pibBw))
            {
                le(b, 32, (long)Math.Round(pibBw / 1000), 4);
                le(b, 36, (long)Math.Round(pibFreq / 1000), 4);
            }
            le(b, 18, DrawNumber, 2);
            b[20] = (byte)(TraceType == SCCImportTrace.MaxHold ? 1 : TraceType == SCCImportTrace.Average ? avgCode(3) : 0);
            le(b, 22, Offset, 2);
            le(b, 24, MinL, 2);
            le(b, 26, MaxL, 2);
            le(b, 30, spanMhz, 2);
            date(b, 52, SccTime);
            Point[] trace = TraceType == SCCImportTrace.MaxHold ? MaxHoldPoints : Points;
            for (int i = 0; i < n; i++)
                b[64 + i] = sb(levelAt(trace, i == n - 1 ? start + span : Math.Min(start + i * step, start + span)) + Offset);
            if (mCount > 0)
            {
                le(b, 40, mStart, 4);
                le(b, 44, mEnd, 4);
                for (int i = 0; i < mCount; i++)
                    b[maskAt + i] = sb(levelAt(RefLine.Points, mStart * 1000 + i * step));
            }
            return b;
        }

        private byte[] writeV1(float marker, float pibFreq, float pibBw, int stop)
        {
            // Fixed 0.5 MHz sampling gives two samples per MHz plus one, so a span of 100 MHz
            // gives 201 samples.
            const int step = 500;
            int startMhz = Points[0].X / 1000, spanMhz = stop / 1000 - startMhz;
            int start = startMhz * 1000, n = spanMhz * 1000 / step + 1;
            int mStart = 0, mEnd = 0, mCount = 0;
            if (RefLine != null)
            {
                mStart = (int)Math.Ceiling(RefLine.MaskMinFreq / 1000);
                mEnd = (int)Math.Floor(RefLine.MaskMaxFreq / 1000);
                mCount = mEnd >= mStart ? (mEnd - mStart) * 1000 / step + 1 : 0;
            }
            // The trace area is (span MHz + 2) * 2 bytes, padded up to the next 32.
            int maskAt = 64 + (spanMhz + 2) * 2 + (32 - (spanMhz + 2) * 2 % 32);
            byte[] b = new byte[Math.Max(64 + n, mCount > 0 ? maskAt + mCount : 0)];

            // This layout uses big-endian 16-bit fields; negative numbers keep their low 16 bits
            // in two's complement.
            be16(b, 0, startMhz);
            be16(b, 2, startMhz + spanMhz);
            be16(b, 8, float.IsNaN(marker) ? 0 : (int)Math.Round(marker / 1000));
            if (!float.IsNaN(pibFreq) && !float.IsNaN(pibBw))
            {
                // Bit 3 of byte 11 flags a PiB band.
                b[11] |= 8;
                be16(b, 28, (int)Math.Round(pibBw / 1000));
                be16(b, 30, (int)Math.Round(pibFreq / 1000));
            }
            be16(b, 12, DrawNumber);
            // An average of 16 sweeps stores 8; 2, 4 and 8 store 3, 4 and 5 through avgCode;
            // anything else stores 0.
            be16(b, 14, TraceType == SCCImportTrace.MaxHold ? 1 : TraceType == SCCImportTrace.Average ? (MaxDrawNumber == 16 ? 8 : avgCode(3)) : 0);
            be16(b, 16, Offset);
            be16(b, 20, MinL);
            be16(b, 22, MaxL);
            date(b, 40, SccTime);
            Point[] trace = TraceType == SCCImportTrace.MaxHold ? MaxHoldPoints : Points;
            for (int i = 0; i < n; i++)
                b[64 + i] = sb(levelAt(trace, start + i * step) + Offset);
            if (mCount > 0)
            {
                be16(b, 32, mStart);
                be16(b, 34, mEnd);
                for (int i = 0; i < mCount; i++)
                    b[maskAt + i] = sb(levelAt(RefLine.Points, mStart * 1000 + i * step));
            }
            return b;
        }

        /// <summary>Trace type code of an average of 2/4/8/16 sweeps: first, first+1, ...; 0 otherwise.</summary>
        private int avgCode(int first)
        {
            // For example, first 5 with MaxDrawNumber 8 gives 7.
            int i = Array.IndexOf(new int[] { 2, 4, 8, 16 }, MaxDrawNumber);
            return i < 0 ? 0 : first + i;
        }

        /// <summary>Level of the point nearest to x (points spaced by FreqStep).</summary>
        private int levelAt(Point[] pts, int x)
        {
            // Nearest index, clamped to the array: with the first point at 5000 and FreqStep 10, x
            // 5023 gives 2.3, which rounds to 2; an x below the first point gives index 0.
            int k = (int)Math.Round((x - pts[0].X) / FreqStep);
            return pts[Math.Max(0, Math.Min(pts.Length - 1, k))].Y;
        }

        private static void le(byte[] b, int at, long v, int bytes)
        {
            // Writes the least significant byte first; bytes beyond the given width are dropped.
            for (int i = 0; i < bytes; i++)
                b[at + i] = (byte)(v >> (8 * i));
        }

        private static void be16(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 8);
            b[at + 1] = (byte)v;
        }

        private static void date(byte[] b, int at, DateTime t)
        {
            // The year is stored in one byte as an offset from 2000, followed by month, day, hour,
            // minute and second.
            b[at] = (byte)(t.Year - 2000);
            b[at + 1] = (byte)t.Month;
            b[at + 2] = (byte)t.Day;
            b[at + 3] = (byte)t.Hour;
            b[at + 4] = (byte)t.Minute;
            b[at + 5] = (byte)t.Second;
        }

        private static byte sb(int v)
        {
            // Casting through sbyte keeps two's complement, so -85 becomes 171.
            return (byte)(sbyte)Math.Max(-128, Math.Min(127, v));
        }

        private static byte ub(int v)
        {
            // Unsigned clamp: 300 becomes 255 and -5 becomes 0.
            return (byte)Math.Max(0, Math.Min(255, v));
        }

        #endregion
    }
}
