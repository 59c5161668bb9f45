using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// A limit mask (reference line). The definition points are absolute (X kHz, Y dBm) or, when
    /// relative, offsets from a centre frequency (X) and from a placement level (Y). compile places
    /// the mask at a centre and level and samples it on the sweep grid; a trace passes when no
    /// point under the mask lies above it.
    /// </summary>
    public class SCRefLine
    {
        public string Name { get; set; }
        public Point[] Points { get; private set; }
        public bool IsRelative { get; private set; }
        public bool Visible { get; set; }
        public bool Embedded { get; set; }
        public bool OverrideEmbedded { get; set; }
        // The placed mask sampled on the sweep grid, X ascending; empty = nothing to test.
        public Point[] CompiledPoints { get; private set; } = new Point[0];
        // The placed definition points inside the compiled span, for drawing.
        public Point[] DisplayPoints { get; private set; } = new Point[0];
        // X = centre frequency, Y = placement level (dBm when relative, a dB shift otherwise).
        public Point LocationOnSpectrum { get; private set; }
        // Highest trace level minus mask level found by the last isPassing (> 0 = fail).
        public int MaskSpectrumDelta { get; private set; }

        public SCRefLine(string name, Point[] points, bool isRelative)
        {
            Name = name;
            Points = points;
            IsRelative = isRelative;
        }

        public float MaskMinFreq { get { return Points.Min(p => p.X); } }
        public float MaskMaxFreq { get { return Points.Max(p => p.X); } }
        public int MaskCenterFreq { get { return (int)((MaskMinFreq + MaskMaxFreq) / 2); } }
        public int MaskMaxLevel { get { return Points.Max(p => p.Y); } }
        public int MaskLevel { get { return LocationOnSpectrum.Y; } }

        /// <summary>
        /// Places the mask at centre/level (an absolute mask moves by centre - MaskCenterFreq) and
        /// samples it at start + k * step up to end, where it is defined. Where two definition
        /// points share a frequency (a vertical edge) the higher level holds.
        /// </summary>
        public void compile(float start, float end, int centre, int level, float step, SC_Device device)
        {
            LocationOnSpectrum = new Point(centre, level);
            int shift = IsRelative ? centre : centre - MaskCenterFreq;
            List<Point> placed = Points.Select(p => new Point(p.X + shift, p.Y + level)).OrderBy(p => p.X).ToList();

            int n = step > 0 && end >= start ? (int)((end - start) / step) + 1 : 0;
            int?[] levels = new int?[n];
            for (int i = 0; i < placed.Count; i++)
            {
                Point a = placed[i], b = i + 1 < placed.Count ? placed[i + 1] : placed[i];
                int k0 = Math.Max(0, (int)Math.Ceiling((a.X - start) / step));
                int k1 = Math.Min(n - 1, (int)Math.Floor((b.X - start) / step));
                for (int k = k0; k <= k1; k++)
                {
                    int y = interpolate(a, b, (int)(step * k + start));
                    if (levels[k] == null || y > levels[k])
                        levels[k] = y;
                }
            }
            List<Point> compiled = new List<Point>();
            for (int k = 0; k < n; k++)
                if (levels[k] != null)
                    compiled.Add(new Point((int)(step * k + start), levels[k].Value));
            CompiledPoints = compiled.ToArray();

            List<Point> display = new List<Point>();
            for (int i = 0; i + 1 < placed.Count; i++)
                if (placed[i].X < start && placed[i + 1].X > start)
                    display.Add(new Point((int)start, interpolate(placed[i], placed[i + 1], (int)start)));
            display.AddRange(placed.Where(p => p.X >= start && p.X <= end));
            for (int i = 0; i + 1 < placed.Count; i++)
                if (placed[i].X < end && placed[i + 1].X > end)
                    display.Add(new Point((int)end, interpolate(placed[i], placed[i + 1], (int)end)));
            DisplayPoints = display.ToArray();
        }

        private static int interpolate(Point a, Point b, int x)
        {
            if (a.X == b.X)
                return Math.Max(a.Y, b.Y);
            return a.Y + (int)((long)(b.Y - a.Y) * (x - a.X) / (b.X - a.X));
        }

        /// <summary>Trace points under the compiled mask: X, and Y = trace level - mask level.</summary>
        private List<Point> deltas(Point[] trace, float step)
        {
            List<Point> res = new List<Point>();
            Point[] c = CompiledPoints;
            if (trace == null || c.Length == 0 || step <= 0)
                return res;
            foreach (Point p in trace)
            {
                if (p.X < c[0].X || p.X > c[c.Length - 1].X)
                    continue;
                int k = Math.Min(c.Length - 1, (int)Math.Round((p.X - c[0].X) / step));
                res.Add(new Point(p.X, p.Y - c[k].Y));
            }
            return res;
        }

        public bool isPassing(Point[] trace, int step)
        {
            List<Point> d = deltas(trace, step);
            if (d.Count == 0)
                return true;
            MaskSpectrumDelta = d.Max(p => p.Y);
            return MaskSpectrumDelta <= 0;
        }

        /// <summary>One row per trace point above the mask: frequency (kHz, float) and Delta (dB).</summary>
        public DataTable getMaskViolations(Point[] trace, float step)
        {
            DataTable table = new DataTable("Violations");
            table.Columns.Add("Frequency", typeof(float));
            table.Columns.Add("Delta", typeof(int));
            foreach (Point p in deltas(trace, step))
                if (p.Y > 0)
                    table.Rows.Add((float)p.X, p.Y);
            return table;
        }

        /// <summary>Writes the mask file: Name=, Relative=, then one "kHz dB" pair per line.</summary>
        public void save(string path)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Name=" + Name + "\r\n");
            sb.Append("Relative=" + (IsRelative ? "true" : "false") + "\r\n");
            foreach (Point p in Points)
                sb.Append(p.X.ToString(CultureInfo.InvariantCulture) + " " + p.Y.ToString(CultureInfo.InvariantCulture) + "\r\n");
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// Reads a mask file, asking for it when path is null. Returns null when the user cancels or
        /// the file cannot be read.
        /// </summary>
        public static SCRefLine LoadRefLine(TelnoZa sa, string path = null)
        {
            if (path == null)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Spectrum mask (*.mask)|*.mask";
                if (Directory.Exists(SAMainWnd.WORKING_DIR))
                    dlg.InitialDirectory = SAMainWnd.WORKING_DIR;
                if (dlg.ShowDialog() != DialogResult.OK)
                    return null;
                path = dlg.FileName;
            }
            try
            {
                string name = Path.GetFileNameWithoutExtension(path);
                bool relative = false;
                List<Point> points = new List<Point>();
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line == "")
                        continue;
                    if (line.StartsWith("Name="))
                        name = line.Substring(5);
                    else if (line.StartsWith("Relative="))
                        relative = bool.Parse(line.Substring(9));
                    else
                    {
                        string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        points.Add(new Point(int.Parse(f[0], CultureInfo.InvariantCulture), int.Parse(f[1], CultureInfo.InvariantCulture)));
                    }
                }
                if (points.Count == 0)
                    throw new FormatException("no mask points");
                return new SCRefLine(name, points.ToArray(), relative);
            }
            catch (Exception e)
            {
                if (sa != null)
                {
                    sa.log("Mask file error " + path + " : " + e.Message);
                    sa.TemporaryMessage = new object[] { "Invalid mask file!", 3000 };
                }
                return null;
            }
        }
    }
}
