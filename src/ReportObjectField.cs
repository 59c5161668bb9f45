namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Report fields filled from an imported curve.
    /// </summary>
    public enum ReportObjectField { Level, MarkerFreq, Latitude, Longitude, Altitude, Device }
}
