namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Video bandwidth; the value is in kHz.
    /// </summary>
    public enum VBW { VBW_1 = 1, VBW_3 = 3, VBW_10 = 10, VBW_30 = 30, VBW_100 = 100 }
}
