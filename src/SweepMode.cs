namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Sweep control, in the order of the sweep mode buttons: continuous, single, stopped.
    /// </summary>
    public enum SweepMode { Start, Single, Stop }
}
