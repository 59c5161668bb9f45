namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Kind of remote serial server that ComServer logs in to.
    /// </summary>
    public enum COMServerType { Olimex }
}
