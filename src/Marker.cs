namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Marker type: off, at a fixed frequency, on the peak or on the minimum.
    /// </summary>
    public enum Marker { None, FREQ, MAX, MIN, INFO }
}
