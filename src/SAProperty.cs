namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// The value being edited on the display; markers 1 to 10 are M1 to M10.
    /// </summary>
    public enum SAProperty
    {
        None, M1, M2, M3, M4, M5, M6, M7, M8, M9, M10,
        Center, Span, Start, Stop, RefOffset, MaxLevel, MinLevel, RefLineFreq, RefLineLevel, PMFreq, PMBW,
        RBW, VBW, Attenuation, LNA, SignalID, Gain
    }
}
