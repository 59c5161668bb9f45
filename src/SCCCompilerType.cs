namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// What SCC_Compiler makes of several curves.
    /// </summary>
    public enum SCCCompilerType { Overlay }
}
