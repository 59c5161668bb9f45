namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Colour theme: Dark on screen, File for exported images.
    /// </summary>
    public enum SpectrumStyle { Dark, File }
}
