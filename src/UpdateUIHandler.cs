/*
 * Declares UpdateUIHandler, a delegate type that takes no arguments and returns nothing.
 */
namespace SpectrumAnalyzerControl
{
    public delegate void UpdateUIHandler();
}
