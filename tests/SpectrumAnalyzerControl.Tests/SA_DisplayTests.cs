/*
 * Runs one live analyzer drawn in an SA_Display and tests the display's trace averaging, hold
 * traces, markers, power-in-band, zoom, click targets, value-entry states and exported images.
 * LiveDisplay starts the device, connects, and runs a form holding the display on its own STA
 * thread; it then narrows the sweep to 2400000–2500000 and waits until the carrier shows near
 * 2450000. Tests send every change through Ui so it runs on that thread, and poll with Wait
 * because the display's own threads fill its buffer asynchronously. xUnit shares one LiveDisplay
 * across the class, so the test constructor and finally blocks put back any state a test changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DeviceStandIn;
using Xunit;

namespace SpectrumAnalyzerControl.Tests
{
    /// <summary>
    /// One live analyzer (stand-in, V2, carrier 2450 MHz at -30 dBm) shown in an SA_Display built as
    /// the main window builds it, on its own UI thread; the display's own threads draw it.
    /// </summary>
    public class LiveDisplay : IDisposable
    {
        public StandIn Dev;
        public TelnoZa SA;
        public SA_Display D;
        Form _form;

        public LiveDisplay()
        {
            Dev = DeviceFixture.StartDevice("V2");
            SA = DeviceFixture.Connect(Dev);
            // Set by the form's Shown event, so the constructor waits until the UI thread has a
            // visible display to invoke on.
            var shown = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                if (SAMainWnd.FontBold == null)
                    SAMainWnd.loadFonts();
                // The display is built with the main window's fonts, which are loaded once on this
                // thread if still missing.
                D = new SA_Display(SA, SAMainWnd.FontBold, SAMainWnd.FontCondensed, SAMainWnd.FontSemiBold);
                D.resetMarkers(10);
                _form = new Form { ClientSize = new Size(1200, 720) };
                D.Size = _form.ClientSize;
                _form.Controls.Add(D);
                _form.Shown += (s, e) => shown.Set();
                // The message loop runs on this thread until the form closes, so all display calls
                // must be marshalled to it.
                Application.Run(_form);
            });
            // The thread is made STA before it starts, because the form runs on it; as a
            // background thread it cannot keep the test process alive.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.WaitOne(20000));
            Ui(() => { SA.StartFrequency = 2400000; SA.EndFrequency = 2500000; });
            // Waits until the buffer is ready, starts at 2400000, and has its peak within two
            // frequency steps of 2450000.
            Assert.True(Wait(() => D.Buffer != null && D.Buffer.IsReady && D.Buffer.Points.Length > 0
                && D.Buffer.Points[0].X == 2400000 && Math.Abs(D.Buffer.MaxPeak.X - 2450000) <= 2 * SA.FrequencyStep));
        }

        /// <summary>
        /// Runs the action on the display's UI thread and blocks until it finishes.
        /// </summary>
        public void Ui(Action a) { D.Invoke(a); }
        public T Ui<T>(Func<T> f) { return (T)D.Invoke(f); }

        /// <summary>
        /// Polls the condition every 20 ms until it holds or the time runs out; an exception counts
        /// as not yet.
        /// </summary>
        public static bool Wait(Func<bool> condition, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                try { if (condition()) return true; } catch (Exception) { }
                Thread.Sleep(20);
            }
            return false;
        }

        public T Field<T>(string name)
        {
            return Tests.Ui.Get<T>(D, name);
        }

        /// <summary>
        /// Maps a frequency to a pixel column in the spectrum area: with r.X = 100 and width 1000,
        /// 2450000 in 2400000–2500000 gives 100 + round(1000 × 50000 / 100000) = 600.
        /// </summary>
        public int X(float freqKhz)
        {
            Rectangle r = D.Buffer.SpectrumArea;
            return r.X + (int)Math.Round(r.Width * (freqKhz - SA.StartFrequency) / (SA.EndFrequency - SA.StartFrequency));
        }

        public void Mouse(string what, int x, int y)
        {
            // Move, Down and Up carry the left button, so a Move here is a drag; any other event
            // gets no button.
            var args = new MouseEventArgs(what == "Move" || what == "Down" || what == "Up" ? MouseButtons.Left : MouseButtons.None, 1, x, y, 0);
            MethodInfo m = typeof(Control).GetMethod("OnMouse" + what, BindingFlags.NonPublic | BindingFlags.Instance);
            Ui(() => m.Invoke(D, new object[] { args }));
        }

        /// <summary>
        /// Opens the property for editing and feeds the digits one at a time, as pad presses would,
        /// without applying them.
        /// </summary>
        public void Type(SAProperty p, string digits)
        {
            Ui(() =>
            {
                D.PropertyInEdit = p;
                foreach (char c in digits)
                    D.addDigit(c.ToString());
            });
        }

        public void Dispose()
        {
            // Errors are swallowed so the device is always disposed, even when the form or link is
            // already gone.
            try { _form.Invoke(new Action(_form.Close)); } catch (Exception) { }
            try { SA.close(); } catch (Exception) { }
            Dev.Dispose();
        }
    }

    public class SA_DisplayTests : IClassFixture<LiveDisplay>
    {
        readonly LiveDisplay L;
        SA_Display D { get { return L.D; } }
        TelnoZa SA { get { return L.SA; } }

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test and clears the
        /// edit state, all markers and the power marker left by the last test.
        /// </summary>
        public SA_DisplayTests(LiveDisplay live)
        {
            L = live;
            L.Ui(() =>
            {
                D.PropertyInEdit = SAProperty.None;
                foreach (SA_Marker m in D.Markers) { m.set(Marker.None); m.Delta = false; }
                D.PM = false;
            });
        }

        [Fact]
        public void LiveTrace_IsCopiedSweepBySweep_AndAveragedOverTheStack()
        {
            // The carrier should show between -40 and -20.
            Assert.InRange(D.Buffer.MaxPeak.Y, -40, -20);
            L.Ui(() => SA.SampleCount = 4);
            // Averaging over 4 samples starts filling avgStack; at least two stacked sweeps are
            // needed before the check.
            Assert.True(LiveDisplay.Wait(() => SA.avgStack.Count >= 2));
            L.Ui(() => SA.SweepMode = SweepMode.Stop);
            try
            {
                // After stopping, the test waits so no sweep is still in progress when the check
                // runs.
                Thread.Sleep(500);
                // A fresh buffer pass over the frozen sweep: each shown point is the mean of the
                // stacked sweeps and the live one.
                D.SA_PropertyChanged(SA, new PropertyChangedEventArgs("Points"));
                Assert.True(LiveDisplay.Wait(() => D.Buffer.IsReady));
                Point[][] stack = SA.avgStack.ToArray();
                for (int i = 0; i < D.Buffer.Points.Length; i++)
                {
                    int sum = SA.spectrumPoints[i].Y + stack.Sum(p => p[i].Y);
                    // Integer mean with truncation: a live -30 and stacked -32 and -34 sum to -96,
                    // divided by 3 gives -32.
                    Assert.Equal(sum / (stack.Length + 1), D.Buffer.Points[i].Y);
                    Assert.Equal(D.Buffer.Points[i].X, SA.spectrumPoints[i].X);
                }
                // The drawn path has one point per buffer point.
                Assert.Equal(D.Buffer.Points.Length, D.Buffer.PathPoints.Length);
            }
            finally
            {
                // Restores single-sample, running sweeps for the tests that follow.
                L.Ui(() => { SA.SampleCount = 1; SA.SweepMode = SweepMode.Start; });
            }
        }

        [Fact]
        public void MinMaxHold_DrawsTheHoldTraces()
        {
            L.Ui(() => SA.HoldMode = ValueHoldMode.MinMaxHold);
            try
            {
                // The max-hold trace is drawn in its own colour once a sweep has ended.
                Color max = SimpleSettings.AppSettings.MaxHoldColor;
                Rectangle r = D.Buffer.SpectrumArea;
                Assert.True(LiveDisplay.Wait(() =>
                {
                    Bitmap hold = L.Field<Bitmap>("_minMaxHoldImg");
                    // Scans every second column of the hold image for a pixel in the max-hold
                    // colour.
                    for (int x = r.Left; x < r.Right; x += 2)
                        for (int y = r.Top; y < r.Bottom; y++)
                            if (hold.GetPixel(x, y).ToArgb() == max.ToArgb())
                                return true;
                    return false;
                }));
            }
            finally
            {
                L.Ui(() => SA.HoldMode = ValueHoldMode.None);
            }
        }

        [Fact]
        public void Markers_AtPeakMinimumAndTypedFrequency_WithDeltaReadout()
        {
            L.Ui(() =>
            {
                D.Markers[0].set(Marker.MAX);
                D.Markers[1].set(Marker.MIN);
                // C starts as a FREQ marker at the centre, then gets its frequency typed through
                // the edit path.
                D.Markers[2].set(Marker.FREQ, (int)SA.CenterFrequency, D.Buffer.Points, (int)SA.FrequencyStep);
            });
            L.Type(SAProperty.M3, "2430");
            L.Ui(() => D.applyValueInEdit());
            // Marker positions are set by the display's own pass, so the test waits until C has an
            // index and A has a position.
            Assert.True(LiveDisplay.Wait(() => D.Markers[2].FrequencyIndex >= 0 && D.Markers[0].LocationOnSpectrum.X != 0));
            Assert.True(Math.Abs(D.Markers[2].LocationOnSpectrum.X - 2430000) <= SA.FrequencyStep);
            // C snaps to an actual buffer point: its location equals the point at its index.
            Assert.Equal(D.Buffer.Points[D.Markers[2].FrequencyIndex], D.Markers[2].LocationOnSpectrum);
            Assert.True(Math.Abs(D.Markers[0].LocationOnSpectrum.X - 2450000) <= 2 * SA.FrequencyStep);
            // The minimum marker sits in the noise, well below the carrier.
            Assert.True(D.Markers[1].LocationOnSpectrum.Y < -60);

            // As a delta marker, C is read and typed relative to A.
            L.Ui(() => { D.Markers[2].Delta = true; D.PropertyInEdit = SAProperty.M3; });
            float delta = D.Markers[2].LocationOnSpectrum.X - D.Markers[0].LocationOnSpectrum.X;
            // For C at 2430000 and A at 2450000, the adjusted frequency is -20000.
            Assert.Equal(delta, D.Markers[2].getAdjustedFrequency());
            // The edit field shows the same relative value, formatted by the analyzer.
            Assert.Equal(SA.getFreqString(delta, false), L.Field<string>("_valueInEdit"));
        }

        [Fact]
        public void Marker_PickedByItsIcon_ThenDragged()
        {
            string raised = null;
            // Property-in-edit notifications are ignored, so raised keeps the click event that
            // came with them.
            PropertyChangedEventHandler h = (s, e) => { if (e.PropertyName != "property_in_edit") raised = e.PropertyName; };
            D.PropertyChanged += h;
            try
            {
                L.Ui(() => D.Markers[1].set(Marker.FREQ, 2420000, D.Buffer.Points, (int)SA.FrequencyStep));
                Assert.True(LiveDisplay.Wait(() => D.Markers[1].FrequencyIndex >= 0));
                Point on = L.Ui(() => (Point)Ui.Call(D, "specPointToScreen", D.Markers[1].LocationOnSpectrum, D.Buffer.SpectrumArea));
                // The click lands 24 px above B's trace point, on its icon, not on the trace.
                L.Mouse("Down", on.X, on.Y - 2 * 12);
                L.Mouse("Up", on.X, on.Y - 2 * 12);
                Assert.Equal(SA_Display.MARKER_CLICK_EVENT, raised);
                // Clicking the icon puts marker B (M2) into edit.
                Assert.Equal(SAProperty.M2, D.PropertyInEdit);

                int y = D.Buffer.SpectrumArea.Y + 50;
                // With M2 in edit, a drag across the spectrum moves B from 2420000 to 2470000.
                L.Mouse("Down", L.X(2420000), y);
                L.Mouse("Move", L.X(2470000), y);
                L.Mouse("Up", L.X(2470000), y);
                Assert.True(LiveDisplay.Wait(() => D.Markers[1].FrequencyIndex >= 0 && Math.Abs(D.Markers[1].LocationOnSpectrum.X - 2470000) <= SA.FrequencyStep));
            }
            finally
            {
                D.PropertyChanged -= h;
            }
        }

        [Fact]
        public void PowerInBand_ManualAndAutoBandwidth()
        {
            // -1 is set as a marker value, so the wait can tell when a new power-in-band result
            // has been computed.
            L.Ui(() => { D.PM_Mode = (int)PowerMarkerMode.FixedPosition; D.PMBw = 4000; D.PMFreq = 2450000; D.PM = true; D.PiBValue = -1; });
            Assert.True(LiveDisplay.Wait(() => D.PiBValue != -1));
            Assert.InRange(D.PiBValue, -40, -20);

            L.Ui(() => { D.PM_Mode = (int)PowerMarkerMode.Auto; D.PiBValue = -1; });
            Assert.True(LiveDisplay.Wait(() => D.PiBValue != -1));
            // In auto mode the band is found from the trace, and the carrier still falls in range.
            Assert.InRange(D.PiBValue, -40, -20);
        }

        [Fact]
        public void Zoom_DraggingABandWithSpanInEdit()
        {
            try
            {
                // With the span in edit, a drag across the spectrum selects a band to zoom into.
                L.Ui(() => D.PropertyInEdit = SAProperty.Span);
                int y = D.Buffer.SpectrumArea.Y + 50;
                L.Mouse("Down", L.X(2470000), y);
                L.Mouse("Move", L.X(2410000), y);
                L.Mouse("Up", L.X(2410000), y);
                // The drag runs right to left, yet start and end come out in order, each within
                // 1000 of the dragged points.
                Assert.InRange(SA.StartFrequency, 2409000, 2411000);
                Assert.InRange(SA.EndFrequency, 2469000, 2471000);
            }
            finally
            {
                // Restores the default range and waits for a buffer on it, so later tests see the
                // carrier again.
                L.Ui(() => { SA.StartFrequency = 2400000; SA.EndFrequency = 2500000; });
                Assert.True(LiveDisplay.Wait(() => D.Buffer.IsReady && D.Buffer.Points[0].X == 2400000));
            }
        }

        [Theory]
        [InlineData(0, SAProperty.Start)]
        [InlineData(1, SAProperty.Center)]
        [InlineData(2, SAProperty.Stop)]
        [InlineData(3, SAProperty.Span)]
        public void ClickingAFrequencyBox_OpensItsEntry(int box, SAProperty expected)
        {
            string raised = null;
            PropertyChangedEventHandler h = (s, e) => { if (e.PropertyName != "property_in_edit") raised = e.PropertyName; };
            D.PropertyChanged += h;
            Rectangle r = D.Buffer.SpectrumArea;
            // Start, Centre and Stop boxes lie 30 px below the spectrum area, at left, middle and
            // right; the Span box is 40 px above its middle.
            int x = new[] { r.X + 20, r.X + r.Width / 2, r.Right - 20, r.X + r.Width / 2 }[box];
            int y = box == 3 ? r.Y - 40 : r.Bottom + 30;
            L.Mouse("Down", x, y);
            L.Mouse("Up", x, y);
            // The handler is removed before asserting, so a failed assertion cannot leave it
            // attached to the shared display.
            D.PropertyChanged -= h;
            Assert.Equal(SA_Display.FREQ_CLICK_EVENT, raised);
            Assert.Equal(expected, D.PropertyInEdit);
        }

        // States: 1 valid, 2 valid but the sweep would pass a device limit, 3 invalid.
        [Theory]
        [InlineData(SAProperty.Span, "0", 3)]
        [InlineData(SAProperty.Span, "100", 1)]
        [InlineData(SAProperty.Center, "2040", 2)]
        [InlineData(SAProperty.Center, "1000", 3)]
        [InlineData(SAProperty.RefOffset, "90", 3)]
        [InlineData(SAProperty.RefOffset, "80", 1)]
        [InlineData(SAProperty.M1, "2600", 3)]
        public void ValueEntry_ColoursTheValueByItsState(SAProperty p, string typed, int state)
        {
            // A is first made a FREQ marker, so the M1 case is checked against a placed marker.
            L.Ui(() => D.Markers[0].set(Marker.FREQ, 2450000, D.Buffer.Points, (int)SA.FrequencyStep));
            L.Type(p, typed);
            // Only typing is done, not applying; the state is read from the display's private
            // field.
            Assert.Equal(state, L.Field<int>("_propertyInEditState"));
        }

        [Fact]
        public void ExportedImage_FromAWorkerThread_InTheFileStyleWithCaption()
        {
            // Waits until drawing is on and the trace shows a peak above -60.
            Assert.True(LiveDisplay.Wait(() => !SA.stopdrawing && D.Buffer.IsReady && D.Buffer.MaxPeak.Y > -60));
            Bitmap image = null;
            MemoryStream emf = null;
            var t = new Thread(() =>
            {
                // Both images are made on a thread other than the UI thread; the join below allows
                // them 30 s.
                image = D.getSpectrumImageForFile("2026-01-02 03:04:05", 48.1, 17.1, 140);
                emf = D.getSpectrumImageStream("2026-01-02 03:04:05");
            });
            t.Start();
            Assert.True(t.Join(30000));
            // The file image is 30 px taller than the display, which leaves room for the caption
            // strip.
            Assert.Equal(new Size(D.Width, D.Height + 30), image.Size);
            Color bg = SimpleSettings.AppSettings.BackgroundColor;
            Rectangle r = D.Buffer.SpectrumArea;
            // The trace colour must appear somewhere in the column a third of the way across the
            // spectrum area.
            Assert.Contains(Enumerable.Range(r.Top, r.Height).Select(y => image.GetPixel(r.X + r.Width / 3, y)), c => c.ToArgb() == SimpleSettings.AppSettings.TraceColor.ToArgb());
            // The caption strip, 15 px below the display's height, must contain some
            // non-background pixels.
            Assert.Contains(Enumerable.Range(40, 400).Select(x => image.GetPixel(x, D.Height + 15)), c => c.ToArgb() != bg.ToArgb());
            // The screen style is back afterwards.
            Assert.Equal(SpectrumStyle.Dark, L.Field<SpectrumStyle>("_style"));

            byte[] bytes = emf.ToArray();
            // Checks the header's first record type and the signature field at byte 40, then loads
            // the bytes back as a Metafile to prove they read.
            Assert.Equal(1, BitConverter.ToInt32(bytes, 0));
            Assert.Equal(0x464D4520, BitConverter.ToInt32(bytes, 40));
            using (var copy = new MemoryStream(bytes))
            using (var mf = new Metafile(copy))
                Assert.True(mf.Width > 0);
        }

        // getBwPoints (the auto power-in-band edges): points at 10 kHz steps, centre at 100 kHz.
        [Theory]
        [InlineData(0, new[] { -80, -80, -30, -30, -30, -80, -80 }, 70000, 120000)]   // fixed 40 kHz: first points past -20 and at +20
        [InlineData(1, new[] { -80, -70, -30, -30, -30, -70, -80 }, 87500, 112500)]    // 10 dB below the centre, interpolated
        [InlineData(1, new[] { -80, -10, -30, -30, -30, -70, -80 }, 0, 0)]              // a higher peak beside it: no band
        public void BandEdges_ForPowerInBand(int mode, int[] levels, int left, int right)
        {
            // The levels become points 70000, 80000 … 130000, one per 10000.
            Point[] pts = levels.Select((y, i) => new Point(70000 + 10000 * i, y)).ToArray();
            L.Ui(() => { D.PM_Mode = mode; D.PMBw = 40000; });
            PointF[] r = L.Ui(() =>
            {
                // The array is passed as reflection arguments to the private getBwPoints; r[0] is
                // the centre and r[1] and r[2] are the left and right edges.
                object[] args = { pts, 100000f, 10f, -1 };
                return (PointF[])typeof(SA_Display).GetMethod("getBwPoints", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(D, args);
            });
            // Mode 0 is restored, since the display is shared with other tests.
            L.Ui(() => D.PM_Mode = 0);
            Assert.Equal(100000, r[0].X);
            // In auto mode, 10 dB below the centre's -30 is -40; between -70 at 80000 and -30 at
            // 90000, -40 lies three quarters of the way, giving 87500, and the same on the right
            // gives 112500.
            Assert.Equal(left, r[1].X, 0);
            Assert.Equal(right, r[2].X, 0);
        }
    }
}
