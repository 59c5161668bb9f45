using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    public partial class SA_Display : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised when a START/CENTER/STOP/SPAN box was clicked (that property is then in edit).
        /// </summary>
        public const string FREQ_CLICK_EVENT = "freq_click";
        /// <summary>
        /// Raised when a marker icon was picked with the mouse (that marker is then in edit).
        /// </summary>
        public const string MARKER_CLICK_EVENT = "marker_click";

        /// <summary>
        /// Longest edit text without a decimal point, indexed by SpectrumFamily (V1, Sub3, V2,
        /// Eband, _433): room for the highest frequency in MHz of the family, or a level such as
        /// "-110".
        /// </summary>
        public static int[] INPUT_LENGTH = { 5, 4, 5, 5, 4 };

        // Height of the time/GPS caption strip added below exported images.
        private const int CAPTION_HEIGHT = 30;
        private readonly object _exportLock = new object();

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleMode = AutoScaleMode.None;
            this.DoubleBuffered = true;
            this.Name = "SA_Display";
            this.Size = new Size(1154, 600);
            this.Load += new EventHandler(this.SA_Display_Load);
            this.MouseDown += new MouseEventHandler(this.SA_Display_MouseDown);
            this.MouseUp += new MouseEventHandler(this.SA_Display_MouseUp);
            this.MouseMove += new MouseEventHandler(this.SA_Display_MouseMove);
            this.MouseLeave += new EventHandler(this.SA_Display_MouseLeave);
            this.ResumeLayout(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
                // The drawing threads started on Load end with the control.
                if (_graphicsThread != null)
                    _graphicsThread.Abort();
                if (_bufferUpdateThread != null)
                    _bufferUpdateThread.Abort();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The spectrum as shown, in the light File style, with a caption strip below giving the
        /// time and, unless NaN, the GPS position. Safe to call from any thread; the caller may
        /// abort it.
        /// </summary>
        public Bitmap getSpectrumImageForFile(string time, double lat, double lon, double alt)
        {
            lock (_exportLock)
            {
                Rectangle specRect = getExportRectangle();
                drawExportOverlay(specRect);
                return renderForFile(specRect, time, lat, lon, alt);
            }
        }

        /// <summary>
        /// The same picture (time caption only) as an EMF file in memory. libgdiplus (Mono)
        /// records nothing into a Metafile; there the EMF holds the rendered bitmap as one picture.
        /// </summary>
        public MemoryStream getSpectrumImageStream(string time)
        {
            lock (_exportLock)
            {
                Rectangle specRect = getExportRectangle();
                drawExportOverlay(specRect);
                MemoryStream stream = new MemoryStream();
                try
                {
                    using (Bitmap reference = new Bitmap(1, 1))
                    using (Graphics referenceGraphics = Graphics.FromImage(reference))
                    {
                        IntPtr hdc = referenceGraphics.GetHdc();
                        try
                        {
                            using (Metafile metafile = new Metafile(stream, hdc, new Rectangle(0, 0, Width, Height + CAPTION_HEIGHT), MetafileFrameUnit.Pixel, EmfType.EmfPlusDual))
                            using (Graphics g = Graphics.FromImage(metafile))
                            {
                                drawForFile(g, specRect, getCaption(time, double.NaN, double.NaN, double.NaN));
                            }
                        }
                        finally
                        {
                            referenceGraphics.ReleaseHdc(hdc);
                        }
                    }
                }
                catch (Exception e)
                {
                    log("EMF recording failed : " + e.Message);
                    stream = new MemoryStream();
                }
                if (stream.Length == 0)
                {
                    using (Bitmap image = renderForFile(specRect, time, double.NaN, double.NaN, double.NaN))
                    {
                        stream = bitmapToEmf(image);
                    }
                }
                return stream;
            }
        }

        // The plot area the trace path was built for, as painting uses it.
        private Rectangle getExportRectangle()
        {
            return (SA.IsDetected && _buffer != null) ? _buffer.SpectrumArea : getSpectrumRectangle();
        }

        /// <summary>
        /// Draws the overlay for export into _exportOverlay on the calling thread, advancing
        /// OverlayDrawProgress.
        /// </summary>
        private void drawExportOverlay(Rectangle specRect)
        {
            _exportOverlay = null;
            if (SA.Overlay != null && SA.Overlay.CurveCount > 0)
            {
                Bitmap overlay = new Bitmap(Width, Height);
                _exportOverlay = overlay;
                drawOverlay(overlay, specRect, false);
            }
        }

        private Bitmap renderForFile(Rectangle specRect, string time, double lat, double lon, double alt)
        {
            Bitmap image = new Bitmap(Width, Height + CAPTION_HEIGHT);
            using (Graphics g = Graphics.FromImage(image))
            {
                drawForFile(g, specRect, getCaption(time, lat, lon, alt));
            }
            return image;
        }

        private static string getCaption(string time, double lat, double lon, double alt)
        {
            string caption = "Time : " + time;
            if (!double.IsNaN(lat) && !double.IsNaN(lon))
            {
                caption += "    GPS : " + lat.ToString("0.000000", CultureInfo.InvariantCulture) + ", " + lon.ToString("0.000000", CultureInfo.InvariantCulture);
                if (!double.IsNaN(alt))
                    caption += ", " + alt.ToString("0.0", CultureInfo.InvariantCulture) + " m";
            }
            return caption;
        }

        /// <summary>
        /// Paints the spectrum in the File style and the caption. Runs on the UI thread, like
        /// painting, because it switches the shared pens and brushes; Dark is restored after.
        /// </summary>
        private void drawForFile(Graphics g, Rectangle specRect, string caption)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => drawForFile(g, specRect, caption)));
                return;
            }
            Bitmap screenOverlay = _overlay;
            setPensAndBrushes(SpectrumStyle.File);
            try
            {
                // createSpectrumImage draws _overlay; the export uses its own finished overlay.
                if (SA.Overlay != null)
                    _overlay = _exportOverlay;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                createSpectrumImage(g, specRect, false);
                g.ResetClip();
                g.FillRectangle(_BGFillBrush, 0, Height, Width, CAPTION_HEIGHT);
                g.DrawString(caption, _saPropertyUnitFont, _labelColorUnit, new PointF(specRect.X, Height + 3));
            }
            finally
            {
                // Unless an overlay thread has replaced it meanwhile.
                if (_overlay == _exportOverlay)
                    _overlay = screenOverlay;
                setPensAndBrushes(SpectrumStyle.Dark);
            }
        }

        /// <summary>
        /// A minimal EMF: header, the image as one 32-bit DIB (EMR_STRETCHDIBITS), end of file.
        /// </summary>
        private static MemoryStream bitmapToEmf(Bitmap image)
        {
            int w = image.Width, h = image.Height, bits = w * h * 4;
            MemoryStream stream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(stream);
            // EMR_HEADER: type, size, bounds (pixels), frame (0.01 mm at 96 dpi), signature,
            // version, file size, records, handles, reserved, no description, no palette,
            // reference device in pixels and millimetres.
            bw.Write(1); bw.Write(88);
            bw.Write(0); bw.Write(0); bw.Write(w - 1); bw.Write(h - 1);
            bw.Write(0); bw.Write(0); bw.Write(w * 2540 / 96); bw.Write(h * 2540 / 96);
            bw.Write(0x464D4520); bw.Write(0x10000); bw.Write(88 + 120 + bits + 20); bw.Write(3);
            bw.Write((short)1); bw.Write((short)0); bw.Write(0); bw.Write(0); bw.Write(0);
            bw.Write(w); bw.Write(h); bw.Write(w * 254 / 960); bw.Write(h * 254 / 960);
            // EMR_STRETCHDIBITS: type, size, bounds, dest x/y, source x/y/cx/cy, offsets and sizes
            // of the header and bits, DIB_RGB_COLORS, SRCCOPY, dest cx/cy.
            bw.Write(81); bw.Write(120 + bits);
            bw.Write(0); bw.Write(0); bw.Write(w - 1); bw.Write(h - 1);
            bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(w); bw.Write(h);
            bw.Write(80); bw.Write(40); bw.Write(120); bw.Write(bits);
            bw.Write(0); bw.Write(0x00CC0020); bw.Write(w); bw.Write(h);
            // BITMAPINFOHEADER, then the rows bottom-up.
            bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)32);
            bw.Write(0); bw.Write(bits); bw.Write(3780); bw.Write(3780); bw.Write(0); bw.Write(0);
            BitmapData data = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] row = new byte[w * 4];
            for (int y = h - 1; y >= 0; y--)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                bw.Write(row);
            }
            image.UnlockBits(data);
            // EMR_EOF: type, size, no palette entries, palette offset, size again.
            bw.Write(14); bw.Write(20); bw.Write(0); bw.Write(16); bw.Write(20);
            bw.Flush();
            return stream;
        }
    }
}
