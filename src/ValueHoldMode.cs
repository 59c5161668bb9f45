namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Trace hold, in the order of the hold buttons.
    /// </summary>
    public enum ValueHoldMode { MaxHold, MinHold, MinMaxHold, None }
}
