/*
 * Drives the spectrum analyzer's start-up dialog and main window on a live test device by clicking
 * their buttons, typing on their number pad and raising their key, mouse and wheel handlers. Each
 * assertion then reads the result back from the TelnoZa analyzer object, the SA_Display, or the
 * commands the device received. WithWindow builds the window in the same order the program uses
 * and tears it down afterwards, so every test starts on a fresh device and window. Menus are
 * reached by position: the main menu, then L2 and L3 panels indexed by their parent buttons.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DeviceStandIn;
using SimpleSettings;
using Xunit;
using static SpectrumAnalyzerControl.Tests.Ui;

namespace SpectrumAnalyzerControl.Tests
{
    // The main window and start-up dialog as the program builds them, on the stand-in device:
    // buttons driven as a click drives them, results read from TelnoZa and the stand-in.
    public class SAMainWndTests
    {
        /// <summary>
        /// Invokes a protected On* handler of Control through reflection, using the binding flags
        /// from Ui, so a test can feed a synthetic key, mouse or wheel event straight to a control.
        /// </summary>
        static void Raise(Control c, string method, EventArgs e) { typeof(Control).GetMethod(method, ALL).Invoke(c, new object[] { e }); }
        /// <summary>
        /// Reads a menu button's highlight state; it throws if the control is not an SA_Button.
        /// </summary>
        static bool Sel(Control c) { return ((SA_Button)c).IsSelected; }

        // Real mouse clicks through the X server (XTest), read by the window as a user's clicks.
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        /// <summary>
        /// Pushes the queued fake events to the X server so the window receives them now.
        /// </summary>
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        /// <summary>
        /// A screen of -1 means the current screen; the zero delay sends the event at once.
        /// </summary>
        [DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, ulong delay);
        /// <summary>
        /// Button 1 is the left button; press 1 pushes it down and press 0 releases it.
        /// </summary>
        [DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(IntPtr display, uint button, int press, ulong delay);

        /// <summary>
        /// Holds one test's window, analyzer, display and device, plus helpers that find controls
        /// by index or by private field name.
        /// </summary>
        class Wnd
        {
            public SAMainWnd W; public TelnoZa SA; public SA_Display D; public StandIn Dev;
            /// <summary>
            /// L2[i] is the second-level panel under main-menu button i; L3[i][j] is the
            /// third-level panel under button j of L2[i].
            /// </summary>
            public Panel[] L2; public Panel[][] L3;

            public Control Main(int i) { return Get<Panel>(W, "pMainMenu").Controls[i]; }
            public SA_Button Btn(string field) { return Get<SA_Button>(W, field); }
            /// <summary>
            /// Finds the pad key by its caption and throws if no key has that text.
            /// </summary>
            public Control Pad(string text) { return Get<Panel>(W, "pNumPad").Controls.Cast<Control>().First(c => c.Text == text); }

            public void Type(string text) { TypeOnPad(W, text); }

            /// <summary>
            /// Waits until every prefix has matched some command the device received; each prefix
            /// is checked on its own, so order and repeats are not tested.
            /// </summary>
            public bool Sent(params string[] prefixes) { return Pump(() => prefixes.All(p => Dev.Commands.Any(c => c.StartsWith(p)))); }
        }

        /// <summary>
        /// Runs the body in a fresh, uniquely named temporary directory and deletes it with its
        /// contents even when the body throws.
        /// </summary>
        static void InTemp(Action<string> body)
        {
            string dir = Path.Combine(Path.GetTempPath(), "samainwnd_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try { body(dir); }
            finally { Directory.Delete(dir, true); }
        }

        // Opened as the start-up dialog opens it on the device it found (openMainWnd).
        static void WithWindow(string family, Action<Wnd> body)
        {
            OnUi(() =>
            {
                // The fonts are static and are loaded only once, for whichever test first needs
                // them.
                if (SAMainWnd.FontBold == null)
                    SAMainWnd.loadFonts();
                Wnd w = new Wnd();
                w.Dev = DeviceFixture.StartDevice(family);
                try
                {
                    // The analyzer is built from the AppSettings connection values, so the device
                    // must already be running before this line.
                    w.SA = new TelnoZa(null, AppSettings.SCServerAddress, AppSettings.SCServerUsername, AppSettings.SCServerPassword,
                        COMServerType.Olimex, AppSettings.TelnetPort);
                    // Detection comes before the window is built, and the realtime thread and
                    // reset come after it, so the window is tied to a detected analyzer before the
                    // first sweep.
                    w.SA.openDetect();
                    w.W = new SAMainWnd(w.SA, null);
                    w.SA.startSCRealtimeThread();
                    w.SA.reset(true, true);
                    w.W.Show();
                    w.D = Get<SA_Display>(w.W, "_spectrumPanel");
                    w.L2 = Get<Panel[]>(w.W, "_level2Menu");
                    w.L3 = Get<Panel[][]>(w.W, "_level3Menu");
                    // Nothing is tested until the display holds a buffer and the analyzer reports
                    // a detected device.
                    Assert.True(Pump(() => w.D.Buffer != null && w.SA.IsDetected), "no live display");
                    body(w);
                }
                finally
                {
                    // A test may already have closed the window itself, so it is closed here only
                    // if it is still open.
                    if (w.W != null && !w.W.IsDisposed) w.W.Close();
                    // Lets the close messages run before the device is disposed.
                    Application.DoEvents();
                    w.Dev.Dispose();
                }
            });
        }

        [Fact]
        public void StartupDialog_FindsTheDevice_ReDetects_AndStartsRealtime()
        {
            OnUi(() =>
            {
                StandIn dev = DeviceFixture.StartDevice();
                StartupDialog dlg = new StartupDialog();
                dlg.Show();
                ComboBox devices = Get<ComboBox>(dlg, "_chDevice");
                Panel buttons = Get<Panel>(dlg, "_buttonPanel");
                // Detection runs in the background when the dialog opens, so the test waits for
                // the first entry to be selected.
                Assert.True(Pump(() => devices.SelectedIndex == 0), "device not found on open");
                Assert.Contains(dev.Serial, devices.Items[0].ToString());
                Click(buttons.Controls[0]);  // ReDetect
                // ReDetect empties the list at once; a new detection then refills it, which the
                // next wait observes.
                Assert.Equal(0, devices.Items.Count);
                Assert.True(Pump(() => devices.SelectedIndex == 0), "device not found again");

                Click(buttons.Controls[1]);  // Start Realtime
                // Start Realtime must open exactly one main window; Single throws if there are
                // none or several.
                SAMainWnd main = Application.OpenForms.OfType<SAMainWnd>().Single();
                Assert.False(dlg.Visible);
                Assert.True(main.SA.IsDetected);
                Assert.True(Pump(() => dev.Commands.Any(c => c.StartsWith("sweepc"))), "no sweep started");
                main.Close();  // also ends the device link
                Assert.False(main.SA.IsDetected);
                dev.Dispose();
            });
        }

        [Fact]
        public void StartupDialog_WithNoDevice_OpensTheWindowWithoutOne_AndExits()
        {
            OnUi(() =>
            {
                // A device is started and disposed at once, so the settings point at a closed port
                // and detection finds nothing.
                DeviceFixture.StartDevice().Dispose();  // settings point at a port nothing listens on
                StartupDialog dlg = new StartupDialog();
                dlg.Show();
                // Detection against a closed port can take long, so up to 60 s is allowed before
                // the list is checked.
                Assert.True(Pump(() => !Get<Thread>(dlg, "_detectThread").IsAlive, 60000), "detection did not end");
                ComboBox devices = Get<ComboBox>(dlg, "_chDevice");
                Assert.Equal(0, devices.Items.Count);
                Assert.False(devices.Enabled);

                Panel buttons = Get<Panel>(dlg, "_buttonPanel");
                Click(buttons.Controls[1]);  // Start Realtime with none
                SAMainWnd main = Application.OpenForms.OfType<SAMainWnd>().Single();
                Assert.False(main.SA.IsDetected);
                Assert.False(main.SA.ImportedMode);
                // The window is disposed before the analyzer is closed; Exit must then dispose the
                // dialog itself.
                main.Dispose();
                main.SA.close();
                Click(buttons.Controls[6]);  // Exit
                Assert.True(dlg.IsDisposed);
            });
        }

        [Fact]
        public void Freq_CentreSpanStartStop_ReachTheDevice()
        {
            WithWindow("V2", w =>
            {
                Click(w.Main(0));  // FREQ
                Click(w.L2[0].Controls[1]);  // SPAN
                Assert.Equal(SAProperty.Span, w.D.PropertyInEdit);
                Assert.True(Get<Panel>(w.W, "pNumPad").Visible);
                // Typed values are stored scaled by 1000: a span of 1000 becomes 1000000.
                w.Type("1000");
                Assert.Equal(1000000f, w.SA.Span);
                Click(w.L2[0].Controls[0]);  // CENTER
                Assert.Equal(SAProperty.Center, w.D.PropertyInEdit);
                w.Type("4000");
                // A centre of 4000 with a span of 1000 gives a sweep from 4000000 − 500000 to
                // 4000000 + 500000.
                Assert.True(w.Sent("sweepc 3500000 4500000"));
                // A rejected value leaves the centre at its last accepted value.
                w.Type("9999");  // outside the device: refused
                Assert.Equal(4000000f, w.SA.CenterFrequency);

                Click(w.L2[0].Controls[1]);
                Click(w.L3[0][1].Controls[0]);  // MIN SPAN
                Assert.Equal(w.SA.MinimumSpan, w.SA.Span);
                Click(w.L3[0][1].Controls[1]);  // FULL SPAN
                // FULL SPAN spans the whole device range, from MinimalFrequency to
                // MaximumFrequency.
                Assert.Equal(w.SA.MaximumFrequency - w.SA.MinimalFrequency, w.SA.Span);

                Click(w.L2[0].Controls[2]);  // START/STOP
                Click(w.L3[0][2].Controls[0]);  // START
                Assert.Equal(SAProperty.Start, w.D.PropertyInEdit);
                w.Type("2400");
                Assert.Equal(2400000f, w.SA.StartFrequency);
                // Setting START keeps the stop at the top of the full span, so the sweep runs from
                // 2400000 to 8000000.
                Assert.True(w.Sent("sweepc 2400000 8000000"));
            });
        }

        // RBW/VBW buttons and their coupling with the span (V2, 2-8 GHz model).
        [Fact]
        public void RbwVbw_FixedAndAuto_FollowAndSetTheSpan()
        {
            WithWindow("V2", w =>
            {
                Click(w.Main(0));
                Click(w.L2[0].Controls[3]);  // RBW
                Panel rbw = w.L3[0][3], vbw = w.L3[0][4];
                // The RBW panel must be tall enough to show its last button, AUTO.
                Assert.True(rbw.Height >= rbw.Controls[6].Bottom, "AUTO cut off");
                Click(rbw.Controls[3]);  // 300
                Assert.Equal(300, w.SA.ResolutionBandwidth);
                // A chosen RBW highlights both its own button and the RBW menu button above it.
                Assert.True(Sel(rbw.Controls[3]) && Sel(w.L2[0].Controls[3]));
                Click(rbw.Controls[6]);  // AUTO: full span gives 1000
                Assert.True(w.SA.RbwAuto);
                Assert.Equal(1000, w.SA.ResolutionBandwidth);
                Assert.False(Sel(rbw.Controls[3]));
                Click(rbw.Controls[2]);  // 100: min span 50 x RBW here
                Assert.False(w.SA.RbwAuto);
                // The minimum span follows the fixed RBW: 50 × 100 = 5000.
                Assert.Equal(5000f, w.SA.MinimumSpan);
                Click(w.L2[0].Controls[4]);  // VBW
                Click(vbw.Controls[2]);  // 10
                Assert.Equal(10, w.SA.VideoBandwidth);
                // RBW and VBW reach the device together in one bwidth command.
                Assert.True(w.Sent("bwidth 100 10"));
                Click(vbw.Controls[5]);  // AUTO
                Assert.True(w.SA.VbwAuto);
                Click(w.L2[0].Controls[1]);
                // The RBW stays fixed at 100 and the VBW stays on auto.
                Click(w.L3[0][1].Controls[0]);  // MIN SPAN: fixed RBW, auto VBW
                Assert.Equal(5000f, w.SA.Span);
                Assert.Equal(100, w.SA.ResolutionBandwidth);
                // With auto VBW, the VBW comes out at a tenth of the RBW here (100 → 10), and
                // again after the next change (1000 → 100).
                Assert.Equal(10, w.SA.VideoBandwidth);
                Click(w.L2[0].Controls[3]);
                Click(rbw.Controls[4]);  // 1000 with a 5 MHz span: the span widens
                // The span is raised to the new minimum, 50 × 1000 = 50000.
                Assert.Equal(50000f, w.SA.Span);
                Assert.Equal(100, w.SA.VideoBandwidth);
            });
        }

        [Fact]
        public void LevelAndRef_OffsetLevelsLnaAttAndGain_ReachTheDevice()
        {
            WithWindow("Sub3", w =>
            {
                Click(w.Main(4));  // SYSTEM
                Click(w.L2[4].Controls[2]);  // LEVEL
                Panel level = w.L3[4][2];
                Click(level.Controls[0]);  // OFFSET
                Assert.Equal(SAProperty.RefOffset, w.D.PropertyInEdit);
                // While the offset is in edit, the pad's unit key shows dB instead of a frequency
                // unit.
                Assert.Equal("dB", w.Btn("btn_mhz").Text);
                w.Type("5");
                Assert.Equal(5, w.SA.RefOffset);
                w.Type("99");  // above 85 dB: refused
                Assert.Equal(5, w.SA.RefOffset);
                Click(level.Controls[1]);  // MAX LEVEL
                // Only levels that can be negative show the sign key, which is needed for typing
                // -30.
                Assert.True(w.Btn("btn_change_sign").Visible);
                w.Type("-30");
                Assert.Equal(-30, w.SA.MaximumLevel);
                Click(level.Controls[3]);  // LNA on
                Assert.Equal(1, w.SA.Lna);
                Assert.True(Sel(level.Controls[3]));
                Click(level.Controls[4]);  // ATT
                w.Type("10");
                Assert.Equal(10, w.SA.Attenuation);
                // Each setting is sent as its own command.
                Assert.True(w.Sent("offset 5", "lna 1", "att 10"));

                // REF buttons +12 … -12 set the gain -12 … +12, one selected at a time.
                Assert.True(w.L2[4].Controls[5].Enabled);
                Click(w.L2[4].Controls[5]);
                // The five REF buttons, in panel order, map to these gains.
                int[] gains = { -12, -6, 0, 6, 12 };
                for (int i = 0; i < 5; i++)
                {
                    Click(w.L3[4][5].Controls[i]);
                    Assert.Equal(gains[i], w.SA.Gain);
                    // Exactly one REF button is highlighted after each click.
                    for (int j = 0; j < 5; j++)
                        Assert.Equal(i == j, Sel(w.L3[4][5].Controls[j]));
                }
                Assert.True(w.Sent("gain 12"));
            });
        }

        [Fact]
        public void Trace_AveragingHoldSweepDetectorSignalId()
        {
            WithWindow("V2", w =>
            {
                Click(w.Main(2));  // TRACE
                Click(w.L2[2].Controls[0]);  // AVG
                Click(w.L3[2][0].Controls[1]);  // 4
                Assert.Equal(4, w.SA.SampleCount);
                Click(w.L2[2].Controls[1]);  // HOLD
                // Turning on MAX HOLD drops averaging back to one sample and clears the AVG 4
                // highlight.
                Click(w.L3[2][1].Controls[0]);  // MAX HOLD: averaging off
                Assert.Equal(ValueHoldMode.MaxHold, w.SA.HoldMode);
                Assert.Equal(1, w.SA.SampleCount);
                Assert.False(Sel(w.L3[2][0].Controls[1]));
                Click(w.L3[2][1].Controls[1]);  // MIN HOLD
                Assert.Equal(ValueHoldMode.MinHold, w.SA.HoldMode);
                // A second click on the active hold button turns hold off, so the buttons work as
                // toggles.
                Click(w.L3[2][1].Controls[1]);  // hold off
                Assert.Equal(ValueHoldMode.None, w.SA.HoldMode);

                Click(w.L2[2].Controls[3]);  // DETECT
                Click(w.L3[2][3].Controls[1]);  // MIN
                Assert.Equal(Detector.MIN, w.SA.Detect_mode);
                // Detector buttons do not toggle: a second click keeps MIN selected.
                Click(w.L3[2][3].Controls[1]);  // again: stays selected
                Assert.True(Sel(w.L3[2][3].Controls[1]));
                Assert.True(w.Sent("dtmode 1"));

                Click(w.L2[2].Controls[5]);  // SIGNAL ID (V2 at RBW 1000)
                Assert.Equal(1, w.SA.SignID);
                Assert.True(w.Sent("idmode 1"));

                Click(w.L2[2].Controls[2]);  // SWEEP MODE
                // The sweep-mode buttons can start out disabled, so the test waits until SINGLE is
                // usable.
                Assert.True(Pump(() => w.L3[2][2].Controls[1].Enabled));
                Click(w.L3[2][2].Controls[1]);  // SINGLE
                Assert.Equal(SweepMode.Single, w.SA.SweepMode);
                Assert.False(w.L3[2][2].Controls[0].Enabled);  // locked for 0.8 s
                Assert.True(w.Sent("sweepu"));
                // Waits up to 3 s for the lock on the other sweep-mode button to end.
                Assert.True(Pump(() => w.L3[2][2].Controls[0].Enabled, 3000));
            });
        }

        [Fact]
        public void Marker_PeakMinFreqDeltaOff_AndButtonStates()
        {
            WithWindow("V2", w =>
            {
                Click(w.Main(1));  // MARKER
                Click(w.L2[1].Controls[0]);  // A
                Panel a = w.L3[1][0];
                Click(a.Controls[0]);  // MAX
                // MAX moves marker A onto the trace peak.
                Assert.Equal(Marker.MAX, w.D.Markers[0].Type);
                Click(a.Controls[2]);  // FREQ: numpad, typed frequency
                Assert.Equal(Marker.FREQ, w.D.Markers[0].Type);
                // The typed 3000 is scaled by 1000, so A sits at 3000000.
                w.Type("3000");
                Assert.Equal(3000000, w.D.Markers[0].LocationOnSpectrum.X);
                Click(a.Controls[1]);  // MIN
                Assert.Equal(Marker.MIN, w.D.Markers[0].Type);
                // Of A's four buttons, only MIN (index 1) stays highlighted, because the type
                // buttons are exclusive.
                for (int i = 0; i < 4; i++)
                    Assert.Equal(i == 1, Sel(a.Controls[i]));

                Click(w.L2[1].Controls[1]);  // B
                Panel b = w.L3[1][1];
                Click(b.Controls[2]);  // FREQ
                Click(b.Controls[3]);  // delta
                Assert.True(w.D.Markers[1].Delta);
                // Delta is separate from the type buttons, so FREQ and delta stay highlighted
                // together.
                Assert.True(Sel(b.Controls[2]) && Sel(b.Controls[3]));

                // Reopening the menu keeps each marker's type button (MAX, MIN, FREQ order).
                Click(w.Main(1));
                // Two clicks on MARKER close the menu and open it again; each marker's type
                // highlight has to be restored from its state.
                Click(w.Main(1));
                Assert.True(Sel(b.Controls[2]) && !Sel(b.Controls[0]) && Sel(a.Controls[1]));

                Click(w.L2[1].Controls[1]);
                Click(b.Controls[4]);  // off
                // OFF clears the marker type and the highlight of its former type button.
                Assert.Equal(Marker.None, w.D.Markers[1].Type);
                Assert.False(Sel(b.Controls[2]));
            });
        }

        [Fact]
        public void System_PresetOfflineRealtimeAndClose()
        {
            WithWindow("V2", w =>
            {
                Click(w.Main(0));
                Click(w.L2[0].Controls[3]);
                // RBW is first moved off its default, so the preset can be seen restoring it.
                Click(w.L3[0][3].Controls[3]);  // RBW 300
                // Calls the preset handler directly with a confirmation, so no confirm box is
                // shown.
                Call(w.W, "resetSA", true);  // PRESET, once confirmed
                Assert.Equal(1000, w.SA.ResolutionBandwidth);
                // The preset restores the full device span.
                Assert.Equal(w.SA.MaximumFrequency - w.SA.MinimalFrequency, w.SA.Span);

                // OFFLINE needs an import: the live trace saved as .scc and dropped on the window.
                InTemp(dir =>
                {
                    // Waits for a sweep with points above -100, so the saved file holds real
                    // signal.
                    Assert.True(Pump(() => w.SA.spectrumPoints.Any(p => p.Y > -100)));
                    string scc = Path.Combine(dir, "live.scc");
                    // The NaN arguments are passed through unchanged; the write must report
                    // success.
                    Assert.True(w.SA.writeSccFile(scc, float.NaN, float.NaN, float.NaN));
                    DataObject drop = new DataObject(DataFormats.FileDrop, new string[] { scc });
                    // Calls the drop handler directly with a file-drop payload, just as a drag
                    // from the shell would deliver it.
                    Call(w.W, "SAMainWnd_DragDrop", w.W, new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                    Assert.True(w.SA.ImportedMode);
                    // Main-menu button 2 (TRACE) is disabled while imported data is shown.
                    Assert.False(w.Main(2).Enabled);  // TRACE is live only
                    Assert.True(Get<Panel>(w.W, "_importedFilesControlPanelLeft").Visible);

                    Click(w.Main(4));
                    Assert.Equal("REALTIME", w.L2[4].Controls[4].Text);
                    // Counts the commands sent so far, so only those sent after REALTIME count as
                    // a new sweep.
                    int before = w.Dev.Commands.Length;
                    Click(w.L2[4].Controls[4]);  // REALTIME
                    Assert.False(w.SA.ImportedMode);
                    Assert.Equal("OFFLINE", w.L2[4].Controls[4].Text);
                    // Back in realtime, a new sweepc must reach the device.
                    Assert.True(Pump(() => w.Dev.Commands.Skip(before).Any(c => c.StartsWith("sweepc"))), "not live again");
                    // The analyzer must also read sweep data again, past position 100.
                    Assert.True(Pump(() => w.SA.Position > 100), "no live sweep read after the import");
                    w.W.Close();  // closing ends the device link
                    Assert.False(w.SA.IsDetected);
                });
            });
        }

        [Fact]
        public void PadTapsInQuickSuccession_EachCount()
        {
            WithWindow("V2", w =>
            {
                Click(w.Main(0));
                Click(w.L2[0].Controls[0]);  // CENTER
                // Passing null opens the default display, so the events reach the X server that
                // shows this window.
                IntPtr x = XOpenDisplay(null);
                foreach (string key in new[] { "2", "4", "4", "4" })  // 0.1 s apart, within the double-click time
                {
                    // Aims 20 px inside the key, converted to screen coordinates for the X server.
                    Point p = w.Pad(key).PointToScreen(new Point(20, 20));
                    XTestFakeMotionEvent(x, -1, p.X, p.Y, 0);
                    XTestFakeButtonEvent(x, 1, 1, 0);
                    XTestFakeButtonEvent(x, 1, 0, 0);
                    XFlush(x);
                    // Runs the message loop for the 100 ms gap, so the window takes each tap
                    // before the next one arrives.
                    Pump(() => false, 100);
                }
                XCloseDisplay(x);
                // Taps this close together fall inside the double-click time; each must still add
                // a digit, giving 2444 and not fewer digits.
                Assert.Equal("2444", Get<string>(w.D, "_valueInEdit"));
            });
        }

        [Fact]
        public void KeypadSliderKeysWheel_EditTheCentre()
        {
            WithWindow("V2", w =>
            {
                Click(w.Main(0));
                Click(w.L2[0].Controls[1]);  // SPAN, typed on the keyboard
                // Digits from the main row and the number pad are both accepted; Enter applies
                // 1000, which is stored as 1000000.
                foreach (Keys k in new[] { Keys.D1, Keys.D0, Keys.NumPad0, Keys.D0, Keys.Enter })
                    Raise(w.W, "OnKeyUp", new KeyEventArgs(k));
                Assert.Equal(1000000f, w.SA.Span);

                Click(w.L2[0].Controls[0]);  // CENTER
                MouseClick(w.Pad("4"));
                MouseClick(w.Pad("9"));
                // Backspace removes the 9, leaving 4.
                MouseClick(w.Btn("btn_back_space"));  // "4"
                Raise(w.W, "OnKeyUp", new KeyEventArgs(Keys.OemPeriod));
                Raise(w.W, "OnKeyUp", new KeyEventArgs(Keys.NumPad5));
                // The GHz key reads 4.5 as GHz and applies it: 4.5 becomes 4500000.
                Click(w.Btn("btn_ghz"));  // "4.5" read as GHz and applied
                Assert.Equal(FrequencyUnit.GHz, w.SA.Unit);
                Assert.Equal(4500000f, w.SA.CenterFrequency);
                Click(w.Btn("btn_mhz"));
                // The unit keys are exclusive: MHz highlighted, GHz not.
                Assert.True(w.SA.Unit == FrequencyUnit.MHz && Sel(w.Btn("btn_mhz")) && !Sel(w.Btn("btn_ghz")));

                foreach (Keys k in new[] { Keys.D4, Keys.D0, Keys.D0, Keys.D0, Keys.Enter })
                    Raise(w.W, "OnKeyUp", new KeyEventArgs(k));
                Assert.Equal(4000000f, w.SA.CenterFrequency);

                // One wheel notch moves the centre by a twentieth of the span, cut to an integer:
                // a span of 1000000 gives a step of 50000, so the centre goes from 4000000 to
                // 4050000.
                float step = (int)(w.SA.Span / 20f);
                Raise(w.W, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
                Assert.Equal(4000000f + step, w.SA.CenterFrequency);

                Raise(w.W, "OnKeyDown", new KeyEventArgs(Keys.Left));
                // Holding Left keeps stepping the centre down; within 3 s it passes back through
                // 4000000.
                Assert.True(Pump(() => w.SA.CenterFrequency == 4000000f, 3000));
                Raise(w.W, "OnKeyUp", new KeyEventArgs(Keys.Left));
                // Releasing the key must end the repeat thread.
                Assert.True(Pump(() => !Get<Thread>(w.W, "_sliderChangeThread").IsAlive, 3000), "the repeat thread did not end");

                Slider s = Get<Slider>(w.W, "slider1");
                // Pressing 10 px right of the slider's middle sets an increment of 10.
                Raise(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, s.Width / 2 + 10, 5, 0));
                Assert.Equal(10, s.Increment);
                // The press is held for 700 ms while messages run, so the slider steps the centre
                // several times.
                Pump(() => false, 700);
                Raise(s, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, s.Width / 2 + 10, 5, 0));
                // Release resets the increment to 0, and the centre must have risen by at least
                // 10000.
                Assert.Equal(0, s.Increment);
                Assert.True(w.SA.CenterFrequency >= 4000000f + 10000f, "slider did not move the centre");
            });
        }
    }
}
