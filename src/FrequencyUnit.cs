namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Entry unit; the value is the number of kHz in one unit.
    /// </summary>
    public enum FrequencyUnit { MHz = 1000, GHz = 1000000 }
}
