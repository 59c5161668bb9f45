namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Keys of TelnoZa.parameters, the settings and state of the analyzer.
    /// </summary>
    public enum SAParam
    {
        StartFrequency, EndFrequency, FrequencyStep, PointsCount, MinFrequency, MaxFrequency, MinSpan,
        RBW, VBW, DetMode, Attenuation, Gain, LNA, RefOffset, SignalID, PowerMin, PowerMax, Minl, Maxl,
        SampleCount, ValueHold, SweepMode, SweepDone, SweepTime, MeasTime, Family, DeviceC, Version,
        SerialNumber, ProductCode
    }
}
