/*
 * Pulls a screenshot from the analyzer and saves it as a BMP file. procPrintScreen waits for the
 * shared _executingCmd flag, stops the sweep and sends the capture commands over _port. It then
 * waits for the device's drive to come up and reads capture.bin from it. The file's RGB565 pixels
 * are turned into a bordered bitmap, rotated to match the screen orientation tag and opened. The
 * static fields hold the limits, device frequency ranges and step tables used by the rest of the
 * class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;

namespace SpectrumAnalyzerControl
{
    public partial class TelnoZa : System.ComponentModel.INotifyPropertyChanged
    {
        public static string TITLE_REALTIME = "REALTIME";
        public static string FORMAT_DATE_TIME = "yyyy-MM-dd HH:mm:ss";
        public static int NO_RESPONSE_TIMEOUT = 30000;
        public static int MIN_Y_AXIS_RANGE = 30;
        public static int GPS_TAG_TIME_MARGIN = 2; // for comparing values of the gps reading datetime and it's sensed time.

        /// <summary>
        /// Power bounds for the display; the power, attenuation, gain and offset pairs are each
        /// given as inclusive-looking min and max values.
        /// </summary>
        public static float ABSOLUTE_MAX_POWER = 10;
        public static float ABSOLUTE_MIN_POWER = -120;
        public static int ATTENUATION_MIN = 0;
        public static int ATTENUATION_MAX = 31;
        public static int GAIN_MIN = -12;
        public static int GAIN_MAX = 12;
        public static int OFFSET_MIN = -50;
        public static int OFFSET_MAX = 100;
        public static int OFFSET_MIN_SUB3 = -50;
        public static int OFFSET_MAX_SUB3 = 85;
        /// <summary>
        /// Each entry is {lower bound, upper bound, third value}, with bounds built by
        /// multiplication, e.g. SC_24_40 spans 24000000 to 40000000. The third value is 11 for
        /// every device except SC_CORE, which has 14.
        /// </summary>
        public static Dictionary<SC_Device, int[]> sCDevRanges = new Dictionary<SC_Device, int[]>() { { SC_Device.SC_0_3_3, new int[] { 300 * 1000, 3 * 1000 * 1000, 11 } }, { SC_Device.SC_2_8_V2, new int[] { 2 * 1000 * 1000, 8 * 1000 * 1000, 11 } }, { SC_Device.SC_6_12, new int[] { 5924 * 1000, 12 * 1000 * 1000, 11 } }, { SC_Device.SC_10_18, new int[] { 10 * 1000 * 1000, 18 * 1000 * 1000, 11 } }, { SC_Device.SC_17_24, new int[] { 17 * 1000 * 1000, 24300 * 1000, 11 } }, { SC_Device.SC_24_40, new int[] { 24 * 1000 * 1000, 40 * 1000 * 1000, 11 } }, { SC_Device.SC_24_40_V2, new int[] { 24 * 1000 * 1000, 40 * 1000 * 1000, 11 } }, { SC_Device.SC_56_70, new int[] { 56 * 1000 * 1000, 67 * 1000 * 1000, 11 } }, { SC_Device.SC_70_87, new int[] { 70 * 1000 * 1000, 87 * 1000 * 1000, 11 } }, { SC_Device.SC_24_43_V2, new int[] { 24 * 1000 * 1000, 43 * 1000 * 1000, 11 } }, { SC_Device.SC_6_20_V2, new int[] { 5925 * 1000, 20 * 1000 * 1000, 11 } }, { SC_Device.SC_0_01_3_V2, new int[] { 10 * 1000, 3 * 1000 * 1000, 11 } }, { SC_Device.SC_CORE, new int[] { 10 * 1000, 3 * 1000 * 1000, 14 } }, { SC_Device.SC_16_26_5_V2, new int[] { 16 * 1000 * 1000, 26500 * 1000, 11 } } };
        public static Dictionary<RBW, float> FREQ_STEP = new Dictionary<RBW, float>() { { RBW.RBW_10, 2 }, { RBW.RBW_30, 7 }, { RBW.RBW_100, 25 }, { RBW.RBW_300, 75 } }; // in kHz
        /// <summary>
        /// Same steps as FREQ_STEP except RBW_30 is 10 instead of 7, and it adds RBW_1000.
        /// </summary>
        public static Dictionary<RBW, float> FREQ_STEP_V2 = new Dictionary<RBW, float>() { { RBW.RBW_10, 2 }, { RBW.RBW_30, 10 }, { RBW.RBW_100, 25 }, { RBW.RBW_300, 75 }, { RBW.RBW_1000, 250 } }; // in kHz
        private static string PortName = null;
        public static DateTime _sweepStart = DateTime.Now;
        private static FileStream _logFile = null;
        private static object _lockLog = new object();
        public static EventLogForm LOG_FORM = null;

        /// <summary>
        /// Runs the whole capture synchronously and blocks for at least 12 seconds on its sleeps.
        /// It is never left with _executingCmd set, because every path ends by clearing the flag.
        /// </summary>
        private void procPrintScreen()
        {
            try
            {
                // Busy-waits in 100 ms steps until no other command holds the port, then claims
                // it.
                while (_executingCmd)
                {
                    Thread.Sleep(100);
                }
                _executingCmd = true;
                parameters[SAParam.SweepDone] = true;

                // In imported mode the port is closed between uses, so it is opened only for this
                // capture and closed again at the end. If it cannot be opened, the method reports
                // the device as missing and releases the flag.
                if (_importedMode)
                {
                    try
                    {
                        _port.Open();
                        stopSweep();
                    }
                    catch
                    {
                        try { _port.Close(); } catch { }
                        SAError = "DEVICE NOT FOUND";
                        _executingCmd = false;
                        return;
                    }
                }
                else
                {
                    stopSweep();
                }

                SAError = "SCREEN CAPTURE IN PROGRESS";
                // The drive name is looked up only once and reused. The capture path is the drive
                // root plus capture.bin.
                if (_driveName == null)
                {
                    getDriveName();
                }
                string capturePath = _driveName + "capture.bin";

                // The fixed sleeps give the device time to write the file before the follow-up
                // commands.
                sendCmd("capture" + NL);
                Thread.Sleep(10000);
                sendCmd("nocard 1" + NL);
                Thread.Sleep(2000);
                sendCmd("nocard" + NL);

                bool captureExists = false;
                bool driveReady = false;
                // Polls up to 10 times, 1 s apart, for a drive with the same name that reports
                // ready. The file check below runs whether or not the drive became ready.
                for (int attempt = 0; attempt < 10 && !driveReady; attempt++)
                {
                    Thread.Sleep(1000);
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        if (drive.Name == _driveName && drive.IsReady)
                        {
                            driveReady = true;
                            break;
                        }
                    }
                }

                if (File.Exists(capturePath))
                {
                    captureExists = true;
                }
                log("Capture file OK : " + captureExists.ToString());

                if (captureExists)
                {
                    byte[] data = null;
                    try
                    {
                        FileStream stream = File.OpenRead(capturePath);
                        data = new byte[stream.Length];
                        stream.Read(data, 0, Convert.ToInt32(stream.Length));
                        stream.Close();
                    }
                    catch
                    {
                        TemporaryMessage = new object[] { "Failed to read capture file!", 3000 };
                    }

                    int rotation = 0;
                    // The first two bytes are an orientation tag read as characters. "L1" selects
                    // a 90 degree turn, "L3" selects -90, and anything else leaves the image
                    // upright.
                    string rotationTag = ((char)data[0]).ToString() + ((char)data[1]).ToString();
                    log("rotation = " + rotationTag);
                    if (rotationTag.Contains("L1"))
                    {
                        rotation = 90;
                    }
                    else if (rotationTag.Contains("L3"))
                    {
                        rotation = -90;
                    }

                    // Pixel data starts at byte 2, two bytes per pixel, filled row by row across
                    // 272 columns and 480 rows.
                    const int screenWidth = 272;
                    Bitmap raw = new Bitmap(screenWidth, 480);
                    for (int i = 2; i < data.Length; i += 2)
                    {
                        // RGB565, high byte first
                        ushort pixel = (ushort)((data[i] << 8) | data[i + 1]);
                        // Moves each 5- or 6-bit channel to the top of a byte: blue bits 0-4 go up
                        // 3, green bits 5-10 go down 3, red bits 11-15 go down 8.
                        byte blue = (byte)((pixel & 0x001F) << 3);
                        byte green = (byte)((pixel & 0x07E0) >> 3);
                        byte red = (byte)((pixel & 0xF800) >> 8);
                        // Copies each channel's high bits into its empty low bits so full
                        // intensity reaches 255. For pixel 0xFFFF, blue 0xF8 becomes 0xFF and
                        // green 0xFC becomes 0xFF.
                        blue |= (byte)(blue >> 5);
                        green |= (byte)(green >> 6);
                        red |= (byte)(red >> 5);

                        // Byte offset to pixel position: i=2 gives index 0 at (0,0), and i=546
                        // gives index 272, which is row 1, column 0.
                        int index = (i - 2) / 2;
                        int row = index / screenWidth;
                        raw.SetPixel(index - row * screenWidth, row, Color.FromArgb(255, red, green, blue));
                    }

                    // 282x490 is the 272x480 screen plus a 5-pixel black border on every side.
                    Bitmap framed = new Bitmap(282, 490);
                    Graphics graphics = Graphics.FromImage(framed);
                    graphics.FillRectangle(Brushes.Black, new Rectangle(0, 0, framed.Width, framed.Height));
                    graphics.DrawImage(raw, new Point(5, 5));
                    graphics.Dispose();
                    raw.Dispose();

                    // Rotate90FlipNone turns the image clockwise and Rotate270FlipNone turns it
                    // counter-clockwise.
                    if (rotation == 90)
                    {
                        framed.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    }
                    else if (rotation == -90)
                    {
                        framed.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    }

                    // The name is relative, so the file lands in the process's current directory,
                    // stamped to the second.
                    string fileName = "SA_SCREENCAP_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".bmp";
                    framed.Save(fileName, ImageFormat.Bmp);
                    framed.Dispose();
                    try
                    {
                        // Starts the saved file as a process so the system can open it; any
                        // failure here is ignored.
                        Process viewer = new Process();
                        viewer.StartInfo = new ProcessStartInfo(fileName);
                        viewer.Start();
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                log("Screencapture Error : " + ex.Message.ToString());
            }

            // Imported mode closes the port it opened above. Otherwise the port stays open and
            // ReadExisting discards replies left over from the capture commands.
            try
            {
                if (_importedMode)
                {
                    _port.Close();
                }
                else
                {
                    _port.ReadExisting();
                }
            }
            catch
            {
            }
            // Clears the status text and releases the command flag even after an error.
            SAError = "";
            _executingCmd = false;
        }
    }
}
