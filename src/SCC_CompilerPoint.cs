using System.Drawing;

namespace SpectrumAnalyzerControl
{
    /// <summary>One overlay column: a frequency and the level of every curve there (X = Freq), lowest first.</summary>
    public class SCC_CompilerPoint
    {
        public float Freq { get; private set; }
        public Point[] Points { get; private set; }

        public SCC_CompilerPoint(float freq, Point[] points)
        {
            Freq = freq;
            Points = points;
        }
    }
}
