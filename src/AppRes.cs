/*
 * Holds fixed branding values shared by the application: names, plus images, an icon and HTML text
 * loaded from embedded resources.
 */
namespace SpectrumAnalyzerControl
{
    class AppRes
    {
        public AppRes() { }
        public static string OEM = "GARVEREN";
        /// <summary>
        /// AppSettings builds its settings folder path from this name, so changing it moves where
        /// settings are read and written.
        /// </summary>
        public static string AppName = "Spectrum Manager";
        public static string DeviceName = "Spectrum Compact";
        public static string DevicePreffix = "SC";
        public static System.Drawing.Bitmap CompanyLogo = global::SpectrumAnalyzerControl.Properties.Resources.GARVEREN_LOGO;
        public static System.Drawing.Bitmap AppLogo = global::SpectrumAnalyzerControl.Properties.Resources.SA_Icon;
        public static System.Drawing.Icon AppIcon = global::SpectrumAnalyzerControl.Properties.Resources.SA_Icon1;
        public static string googleMapsHTML = global::SpectrumAnalyzerControl.Properties.Resources.googleMapsHTML;
    }
}
