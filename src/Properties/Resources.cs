/*
 * Reads the images, the icon and an HTML page embedded in the assembly, each by its manifest name,
 * which joins the namespace, the Resources folder and the file name with dots. Every property
 * reads and decodes its resource again on each access and returns a new object. Callers therefore
 * own what they get, and each access costs a fresh read.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace SpectrumAnalyzerControl.Properties
{
    /// <summary>
    /// The program's images, icon and texts, read from the files under Resources that the build embeds.
    /// </summary>
    internal class Resources
    {
        static Stream open(string file)
        {
            // For example, open("SA_Icon.png") asks for
            // "SpectrumAnalyzerControl.Resources.SA_Icon.png"; a name that is not embedded gives
            // null.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("SpectrumAnalyzerControl.Resources." + file);
        }

        static Bitmap image(string name)
        {
            // The outer Bitmap copies the pixels, because a GDI+ Bitmap built on a stream needs
            // that stream for its whole life; the copy stays usable after the using block closes
            // the stream.
            using (Stream s = open(name + ".png"))
                return new Bitmap(new Bitmap(s));
        }

        /// <summary>
        /// Background states for the blank pad buttons; createPadButton assigns all four to every
        /// button it makes, each through a new read.
        /// </summary>
        internal static Bitmap btn_empty_hover { get { return image("btn_empty_hover"); } }
        internal static Bitmap btn_empty_idle { get { return image("btn_empty_idle"); } }
        internal static Bitmap btn_empty_down { get { return image("btn_empty_down"); } }
        internal static Bitmap btn_empty_selected { get { return image("btn_empty_selected"); } }
        internal static Bitmap btn_m1_color { get { return image("btn_m1_color"); } }
        internal static Bitmap btn_m2_color { get { return image("btn_m2_color"); } }
        internal static Bitmap btn_m3_color { get { return image("btn_m3_color"); } }
        internal static Bitmap btn_m4_color { get { return image("btn_m4_color"); } }
        internal static Bitmap btn_m5_color { get { return image("btn_m5_color"); } }
        internal static Bitmap btn_m6_color { get { return image("btn_m6_color"); } }
        internal static Bitmap btn_m7_color { get { return image("btn_m7_color"); } }
        internal static Bitmap btn_m8_color { get { return image("btn_m8_color"); } }
        internal static Bitmap btn_m9_color { get { return image("btn_m9_color"); } }
        internal static Bitmap btn_m10_color { get { return image("btn_m10_color"); } }
        internal static Bitmap btn_markernone_icon_normal { get { return image("btn_markernone_icon_normal"); } }
        internal static Bitmap btn_markernone_icon_selected { get { return image("btn_markernone_icon_selected"); } }
        internal static Bitmap btn_delta_icon_normal { get { return image("btn_delta_icon_normal"); } }
        internal static Bitmap btn_delta_icon_selected { get { return image("btn_delta_icon_selected"); } }
        internal static Bitmap GARVEREN_LOGO { get { return image("GARVEREN_LOGO"); } }
        internal static Bitmap SA_Icon { get { return image("SA_Icon"); } }

        internal static Icon SA_Icon1
        {
            get
            {
                // The resource stream is closed when the getter returns.
                using (Stream s = open("SA_Icon1.ico"))
                    return new Icon(s);
            }
        }

        internal static string googleMapsHTML
        {
            get
            {
                // The reader disposes the stream along with itself; the whole page comes back as
                // one string.
                using (StreamReader r = new StreamReader(open("googleMapsHTML.html")))
                    return r.ReadToEnd();
            }
        }
    }
}
