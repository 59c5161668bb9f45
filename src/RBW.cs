namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Resolution bandwidth; the value is in kHz.
    /// </summary>
    public enum RBW { RBW_10 = 10, RBW_30 = 30, RBW_100 = 100, RBW_300 = 300, RBW_1000 = 1000, RBW_10000 = 10000 }
}
