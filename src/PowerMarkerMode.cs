namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Power in band bandwidth: fixed by the user (0) or found from the peak (1).
    /// </summary>
    public enum PowerMarkerMode { FixedPosition, Auto }
}
