namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Kind of trace stored in a curve file.
    /// </summary>
    public enum SCCImportTrace { Normal, MaxHold, MinHold, MinMaxHold, Overwrite, Average }
}
