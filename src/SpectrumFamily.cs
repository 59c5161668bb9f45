namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Device generation; the value indexes SA_Display.INPUT_LENGTH.
    /// </summary>
    public enum SpectrumFamily { V1, Sub3, V2, Eband, _433 }
}
