using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Overlay of several curves: columns every step kHz from the lowest start to the highest stop
    /// of the curves, each holding the level of every curve that covers it, sorted ascending.
    /// compile may run on its own thread; Overlay and CurveCount are set together when it ends.
    /// </summary>
    public class SCC_Compiler
    {
        private List<SCC_IMPORT> _curves;
        private int _step;

        public SCCCompilerType Type { get; private set; }
        public int CurveCount { get; private set; }
        public List<SCC_CompilerPoint> Overlay { get; private set; } = new List<SCC_CompilerPoint>();

        public SCC_Compiler(List<SCC_IMPORT> curves, SCCCompilerType type, int step)
        {
            _curves = curves;
            Type = type;
            _step = step;
        }

        public void compile()
        {
            Point[][] curves = _curves.ToArray().Select(c => c.Points).Where(p => p != null && p.Length > 0).ToArray();
            List<SCC_CompilerPoint> overlay = new List<SCC_CompilerPoint>();
            if (curves.Length > 0 && _step > 0)
            {
                int min = curves.Min(p => p[0].X), max = curves.Max(p => p[p.Length - 1].X);
                int[] at = new int[curves.Length];
                for (long f = min; f <= max; f = f < max && f + _step > max ? max : f + _step)
                {
                    List<Point> levels = new List<Point>();
                    for (int i = 0; i < curves.Length; i++)
                    {
                        Point[] p = curves[i];
                        if (f < p[0].X || f > p[p.Length - 1].X)
                            continue;
                        // Points ascend, so the nearest one is found by moving forward only.
                        while (at[i] + 1 < p.Length && Math.Abs(p[at[i] + 1].X - f) <= Math.Abs(p[at[i]].X - f))
                            at[i]++;
                        levels.Add(new Point((int)f, p[at[i]].Y));
                    }
                    levels.Sort((a, b) => a.Y.CompareTo(b.Y));
                    overlay.Add(new SCC_CompilerPoint(f, levels.ToArray()));
                }
            }
            Overlay = overlay;
            CurveCount = curves.Length;
        }
    }
}
