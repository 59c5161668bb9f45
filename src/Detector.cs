namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Detector mode; the value is the number sent with dtmode.
    /// </summary>
    public enum Detector { MAX, MIN, AVG }
}
