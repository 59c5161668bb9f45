namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// Device model, found by its frequency range in TelnoZa.sCDevRanges.
    /// </summary>
    public enum SC_Device
    {
        None, SC_0_3_3, SC_0_34, SC_2_8, SC_2_8_V2, SC_6_12, SC_10_18, SC_17_24, SC_24_40, SC_24_40_V2,
        SC_56_70, SC_70_87, SC_24_43_V2, SC_6_20_V2, SC_0_01_3_V2, SC_CORE, SC_16_26_5_V2, SC_0_3_15_V2
    }
}
