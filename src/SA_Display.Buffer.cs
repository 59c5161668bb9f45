/*
 * Keeps a screen-side copy of the analyzer trace up to date and draws the spectrum view from it.
 * updateBuffer is the entry point for new data. On first use it calls initBuffer; afterwards it
 * processes only the indexes between the buffer's stored position and SA.Position, averaging them
 * with the stacked traces when averaging is on. While doing so it tracks min, max and peak points,
 * moves frequency markers, checks the mask and rebuilds the path. createSpectrumImage then paints
 * the grid, the band-power readout from getPowerInBand, the cached overlay bitmap, the trace and
 * the status texts. drawOverlay can run on a background thread; it shares _stopOverlayCalc and
 * _activeOverlayThreads with abortOverlayDrawProcess, which waits for such runs to end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Text;

namespace SpectrumAnalyzerControl
{
    public partial class SA_Display : UserControl, INotifyPropertyChanged
    {

        //Private Functions
        private PointF[] getBwPoints(Point[] points, float cFreq, float levelDelta, out int lIndex)
        {
            //returns 3 PointFs =>
            //0 : Identified center point with given frequency
            //1 : Band edge left of the center point
            //2 : Band edge right of the center point

            //To avoid warning for not assigning at least one value to output var
            lIndex = -1;

            // Finds the trace point at cFreq and the two band edges around it; an edge of (0,0)
            // means none was found. In mode 0 the edges are the first points past half of
            // _powerMarkerBw on each side. In the other mode the code walks outward until the
            // level has dropped by levelDelta, and gives up if it meets a rise. lIndex receives
            // the left edge index, or -1.
            PointF centerPoint = new PointF();
            PointF rightEdge = new PointF();
            PointF leftEdge = new PointF();

            if (centerPoint == new PointF())
            {
                int centerFreqIndex = -1;

                //Find center point and its index with given central frequency
                for (int i = 0; i < points.Length; i++)
                {
                    // The first point within one FrequencyStep of cFreq is taken. Example: with a
                    // step of 1000 and cFreq 2,400,000, the first X in 2,399,000..2,401,000
                    // matches. With no match the center stays (0,0) and its index stays -1.
                    if (points[i].X >= cFreq - SA.FrequencyStep && points[i].X <= cFreq + SA.FrequencyStep)
                    {
                        centerPoint = points[i];
                        centerFreqIndex = i;
                        break;
                    }
                }

                // The edges are searched only when the center stands at least levelDelta above the
                // display floor; otherwise both edges stay empty.
                if (centerPoint.Y >= SA.MinimumPower + levelDelta)
                {
                    for (int i = centerFreqIndex - 1; i > -1; i--)
                    {
                        if (_powerMarkerMode == 0)
                        {
                            // Example: center 1,000,000 and bandwidth 20,000 give as left edge the
                            // first point, going left, with X below 990,000. The test is strict
                            // here, while the right side uses >=.
                            if (points[i].X < centerPoint.X - (_powerMarkerBw / 2))
                            {
                                leftEdge = points[i];
                                lIndex = i;
                                break;
                            }
                        }
                        else
                        {
                            //Detect up slope threshold about center of peak
                            if (points[i].Y - centerPoint.Y > _bwMarginDetectorUpSlopeThreshold)
                            {
                                // A neighbour higher than the center by more than the threshold
                                // means the center is not the top of a peak. Both edges come back
                                // empty, so getPowerInBand reports no valid band.
                                return new PointF[] { centerPoint, new PointF(), new PointF() };
                            }

                            //second peak
                            if (centerPoint.Y - points[i].Y == levelDelta)
                            {
                                // Levels are integers, so a drop of exactly levelDelta can occur.
                                // That point is used as the edge directly.
                                leftEdge = points[i];
                                lIndex = i;
                                break;
                            }
                            else if (centerPoint.Y - points[i].Y > levelDelta * 2)
                            {
                                if (i > 0 || i < points.Length)
                                {
                                    // A drop of more than twice levelDelta is bridged by
                                    // interpolating, between this point and its right neighbour,
                                    // the spot at centre minus levelDelta. Example: centre -20 and
                                    // delta 10 give a target of -30. Drops greater than levelDelta
                                    // but no more than twice it do not stop the walk.
                                    leftEdge = getInterpolatedPointByValue(points[i], points[i + 1], centerPoint.Y - levelDelta);
                                    lIndex = i - 1;
                                    break;
                                }
                            }
                        }
                    }

                    // Mirror of the left walk. Here the interpolation pairs the point with its
                    // left neighbour.
                    for (int i = centerFreqIndex + 1; i < points.Length; i++)
                    {
                        //first peak
                        if (_powerMarkerMode == 0)
                        {
                            if (points[i].X >= centerPoint.X + (_powerMarkerBw / 2))
                            {
                                rightEdge = points[i];
                                break;
                            }
                        }
                        else
                        {
                            //Detect up slope threshold about center of peak
                            if (points[i].Y - centerPoint.Y > _bwMarginDetectorUpSlopeThreshold)
                            {
                                return new PointF[] { centerPoint, new PointF(), new PointF() };
                            }

                            if (centerPoint.Y - points[i].Y == levelDelta)
                            {
                                rightEdge = points[i];
                                break;
                            }
                            else if (centerPoint.Y - points[i].Y > levelDelta * 2)
                            {
                                // If the interpolation throws, the failure is logged and the walk
                                // moves to the next point instead of ending.
                                try
                                {
                                    rightEdge = getInterpolatedPointByValue(points[i - 1], points[i], centerPoint.Y - levelDelta);
                                }
                                catch
                                {
                                    log("getInterpolatedPointByValue indexout of range :points.length " + points.Length.ToString() + " [ " + i.ToString() + " ]");
                                    continue;
                                }
                                break;
                            }
                        }
                    }
                }
            }

            // Element order is center, left edge, right edge; getPowerInBand reads elements 1 and
            // 2.
            return new PointF[] { centerPoint, leftEdge, rightEdge };
        }

        /// <summary>
        /// Rounds a frequency to the step grid of the current device family.
        /// </summary>
        private int roundToSAStep(float f)
        {
            int val;
            if (SA.Family == SpectrumFamily.Sub3.ToString())
            {
                // Sub3 only drops the fraction, so 12345.6 becomes 12345.
                val = (int)f;
            }
            else if (SA.Family == SpectrumFamily.V2.ToString())
            {
                // V2 floors to a multiple of 10, so 12345.6 becomes 12340 and -5 becomes -10.
                val = ((int)Math.Floor(f / 10)) * 10;
            }
            else
            {
                // The int cast applies to the rounded quotient before the multiply. Example:
                // 12345.6 / 1000 = 12.3456, which rounds to 12.346, casts to 12 and gives 12000.
                val = (int)Math.Round(f / 1000, 3) * 1000;
            }
            return val;
        }

        //Image Creator
        private void createSpectrumImage(Graphics grfx, Rectangle _specRect, bool resizing)
        {
            // Paints one frame. The grid, the error text, the temporary messages and the logo are
            // always drawn. The trace and its readouts are drawn only once a device is detected,
            // the buffer is ready and no resize is in progress.
            createGrid(grfx, _specRect, this.ClientRectangle.Size);

            if (SA.IsDetected && _buffer.IsReady && !resizing)
            {
                // getPowerInBand returns null when the power marker is off. Otherwise it returns
                // five items: low frequency, high frequency, max level, band power, and a flag
                // telling whether the band is valid.
                var peakPowersWithBw = getPowerInBand(_specRect);

                if (peakPowersWithBw != null)
                {
                    // Fixed-bandwidth mode shows its band even when the flag is false. The band
                    // indicator is painted before the overlay and the trace, so those appear over
                    // it.
                    if ((bool)peakPowersWithBw[4] || _powerMarkerMode == 0)
                    {
                        drawBwIndicator(grfx, (int)peakPowersWithBw[0], (int)peakPowersWithBw[1], (((float)peakPowersWithBw[3])), ((float)peakPowersWithBw[3]), (bool)peakPowersWithBw[4], _specRect);
                    }
                }

                if (SA.Overlay != null)
                {
                    if (_overlay != null)
                    {
                        // The overlay bitmap is drawn at the control origin, so it must be built
                        // in control coordinates covering the whole control.
                        grfx.DrawImage(_overlay, new Point(0, 0));
                    }
                }

                // The trace is drawn after the overlay; the markers and texts that follow end up
                // on top of it.
                drawSpectrum(grfx, _specRect, _buffer.SpectrumPath, _buffer.Position);

                drawMarkerIconsOnSpectrum(grfx, _specRect);
                drawAvgMessage(grfx, _specRect);
                drawOvldMessage(grfx, _specRect);
                drawMarkerInfoArea(grfx, _specRect);

                if (peakPowersWithBw != null)
                {
                    // The power marker is drawn after the trace whenever a result exists; the
                    // validity flag is passed on for drawPowerMarker to use.
                    drawPowerMarker(grfx, (int)peakPowersWithBw[0], (int)peakPowersWithBw[1], (((float)peakPowersWithBw[2])), ((float)peakPowersWithBw[3]), (bool)peakPowersWithBw[4], _specRect);
                }

                drawOffsetMsg(grfx, _specRect);

                // Sub3 and the listed V2 devices show the RBW/VBW, attenuation, reference and LNA
                // texts; every other device shows the signal ID text instead.
                if (SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString() && (SA.CurrentDevice == SC_Device.SC_0_01_3_V2 || SA.CurrentDevice == SC_Device.SC_2_8_V2 || SA.CurrentDevice == SC_Device.SC_6_20_V2 || SA.CurrentDevice == SC_Device.SC_24_40_V2 || SA.CurrentDevice == SC_Device.SC_24_43_V2)))
                {
                    drawRVMessages(grfx, _specRect, (RBW)SA.ResolutionBandwidth, (VBW)SA.VideoBandwidth);
                    drawAttmsg(grfx, _specRect);
                    drawREFmsg(grfx, _specRect);
                    drawLNAmsg(grfx, _specRect);
                }
                else
                {
                    drawSignalIDmsg(grfx, _specRect);
                }

                // Every V2 device gets the RBW/VBW text here, including the listed ones that
                // already got it above.
                if (SA.Family == SpectrumFamily.V2.ToString())
                {
                    drawRVMessages(grfx, _specRect, (RBW)SA.ResolutionBandwidth, (VBW)this.SA.VideoBandwidth);
                }

                if (SA.Family != SpectrumFamily.V1.ToString())
                {
                    drawDetectormsg(grfx, _specRect);
                }

                drawMaskInfo(grfx, _specRect);
                drawTrackingImages(grfx, _specRect);
            }

            // An empty SAError string means no error, so no error text is drawn.
            if (SA.SAError != "")
            {
                drawErrorMessage(grfx, _specRect);
            }
            drawTemporaryMessages(grfx, _specRect);

            //Draw logo in top left corner of the buffer rectangle
            grfx.DrawImage(AppRes.CompanyLogo, _specRect.X + 5, _specRect.Y + 5, 50, 50);
        }

        private void initBuffer(Rectangle _specRect, bool resized)
        {
            Point[] traceArray = new Point[(int)SA.PointsCount];

            // After a resize the existing markers are kept; on a fresh start they are not.
            _buffer.KeepMarkers = resized;
            // In imported mode, a change of the active import drops the markers even when only
            // resizing.
            if (SA.ImportedMode)
            {
                if (_activeImportId != SA.ActiveImportId)
                    _buffer.KeepMarkers = false;
            }
            _activeImportId = SA.ActiveImportId;

            // CopyTo needs the target to be long enough, so spectrumPoints must hold no more than
            // PointsCount entries.
            SA.spectrumPoints.CopyTo(traceArray, 0);
            _buffer.reset(traceArray, _specRect, true);

            // Builds the screen path from consecutive trace points, n-1 segments for n points.
            for (int i = 1; i < _buffer.Points.Length; i++)
            {
                _buffer.SpectrumPath.AddLine(specPointToScreen(_buffer.Points[i - 1], _specRect), specPointToScreen(_buffer.Points[i], _specRect));
            }
            // These snapshots are what updateBuffer rewrites by index before calling updatePath.
            _buffer.PathPoints = _buffer.SpectrumPath.PathPoints;
            _buffer.PathTypes = _buffer.SpectrumPath.PathTypes;

            // The reference line path is built only while it is still empty and only if the line
            // is visible.
            if (SA.RefLine != null && SA.RefLine.DisplayPoints != null && _buffer.RefLine.PointCount == 0)
            {
                if (SA.RefLine.Visible)
                {
                    for (int i = 1; i < SA.RefLine.DisplayPoints.Length; i++)
                    {
                        _buffer.RefLine.AddLine(specPointToScreen(SA.RefLine.DisplayPoints[i - 1], _specRect), specPointToScreen(SA.RefLine.DisplayPoints[i], _specRect));
                    }
                }
            }

            // Frequency markers outside the current span are clamped to its start or end, with
            // level 0 until they are snapped below.
            for (int i = 0; i < Markers.Count; i++)
            {
                if (Markers[i].Type == Marker.FREQ)
                {
                    if (Markers[i].LocationOnSpectrum.X < SA.StartFrequency)
                        Markers[i].LocationOnSpectrum = new Point((int)SA.StartFrequency, 0);
                    else if (Markers[i].LocationOnSpectrum.X > SA.EndFrequency)
                        Markers[i].LocationOnSpectrum = new Point((int)SA.EndFrequency, 0);
                }
            }

            // Snaps each frequency marker to a trace point within one frequency step and stores
            // that point's index.
            for (int i = 0; i < _buffer.Points.Length; i++)
            {
                bool hasMarkers = false;
                for (int j = 0; j < Markers.Count; j++)
                {
                    if (Markers[j].Type == Marker.FREQ)
                    {
                        hasMarkers = true;
                        // Sub3/V2 take the point's X and Y. Because X is overwritten, later points
                        // compare against the snapped X. Example: step 1000, marker 2,400,300,
                        // points 2,400,000 and 2,401,000. The marker snaps to 2,400,000; the next
                        // point then differs by exactly 1000 and is not taken.
                        if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
                        {
                            //for sub3 and v2
                            if (Math.Abs(Markers[j].LocationOnSpectrum.X - _buffer.Points[i].X) < SA.FrequencyStep)
                            {
                                if (i + 1 > _buffer.Points.Length)
                                {
                                    if (Math.Abs(Markers[j].LocationOnSpectrum.X - _buffer.Points[i + 1].X) < SA.FrequencyStep)
                                    {
                                        Markers[j].FrequencyIndex = i + 1;
                                        Markers[j].LocationOnSpectrum = new Point(_buffer.Points[i].X, _buffer.Points[i].Y);
                                        continue;
                                    }
                                }
                                Markers[j].FrequencyIndex = i;
                                Markers[j].LocationOnSpectrum = new Point(_buffer.Points[i].X, _buffer.Points[i].Y);
                            }
                        }
                        else if (SA.FrequencyStep != 500)
                        {
                            // The marker keeps its own X and only takes the level. Its X does not
                            // change, so the last point within one step wins.
                            if (Math.Abs(Markers[j].LocationOnSpectrum.X - _buffer.Points[i].X) < SA.FrequencyStep)
                            {
                                Markers[j].FrequencyIndex = i;
                                Markers[j].LocationOnSpectrum = new Point(Markers[j].LocationOnSpectrum.X, _buffer.Points[i].Y);
                            }
                        }
                        else
                        {
                            // With a 500 step only an exact frequency match snaps.
                            if (Markers[j].LocationOnSpectrum.X == _buffer.Points[i].X)
                            {
                                Markers[j].FrequencyIndex = i;
                                Markers[j].LocationOnSpectrum = _buffer.Points[i];
                            }
                        }

                    }
                }

                // When frequency markers exist and averaging is active, the point is replaced by
                // its average, so markers start on the averaged level.
                if (hasMarkers)
                {
                    Point rawSpecPoint = new Point(0, 0);
                    try
                    {
                        // A missing raw point leaves (0,0); the exception is swallowed.
                        rawSpecPoint = SA.spectrumPoints[i];
                    }
                    catch
                    {
                    }

                    Point displayPoint = Point.Empty;
                    if (SA.SampleCount > 2 || SA.avgStack.Count > 1)
                    {
                        int num = 0;
                        int power = 0;

                        foreach (Point[] p in SA.avgStack)
                        {
                            if (p != null)
                            {
                                num++;
                                power += p[i].Y + 0;
                            }
                        }

                        // Integer mean of the raw level and every non-null stacked trace at this
                        // index. Example: raw -50 with stacked -52 and -54 gives -156 / 3 = -52.
                        // Division truncates toward zero, so -101 / 2 gives -50.
                        displayPoint = new Point(rawSpecPoint.X, (power + rawSpecPoint.Y) / (num + 1));
                        _buffer.Points[i] = displayPoint;

                        _buffer.PathPoints[i] = specPointToScreen(_buffer.Points[i], _specRect);
                    }
                }
            }

            for (int i = 0; i < Markers.Count; i++)
            {
                // A marker with a frequency but still no index is moved to the nearest point by X.
                // On equal distance the earlier point wins, since the test is strict.
                if (Markers[i].LocationOnSpectrum.X != 0 && Markers[i].FrequencyIndex == -1)
                {
                    int bestFIndex = -1;
                    int bestFDiff = int.MaxValue;
                    for (int j = 0; j < _buffer.Points.Length; j++)
                    {
                        int currDiff = Math.Abs(_buffer.Points[j].X - Markers[i].LocationOnSpectrum.X);
                        if (bestFDiff > currDiff)
                        {
                            bestFDiff = currDiff;
                            bestFIndex = j;
                        }
                    }
                    Markers[i].FrequencyIndex = bestFIndex;
                    Markers[i].LocationOnSpectrum = _buffer.Points[bestFIndex];
                }
            }
        }

        private void drawMinMaxHoldImage(Rectangle specRect, int width, int height)
        {
            try
            {
                // A zero-width area returns before a new bitmap is made, so the previous hold
                // image stays.
                if (specRect.Width <= 0)
                    return;

                // A new full-size bitmap is made on every call, and the max path, the min path or
                // both are added according to HoldMode.
                _minMaxHoldImg = new Bitmap(width, height);

                Graphics g = Graphics.FromImage(_minMaxHoldImg);

                GraphicsPath pathMin = new GraphicsPath();
                GraphicsPath pathMax = new GraphicsPath();

                // Each segment is added on its own, so a hold array shorter than the trace only
                // loses the segments that throw.
                for (int i = 1; i < SA.spectrumPoints.Length; i++)
                {
                    if (SA.HoldMode == ValueHoldMode.MaxHold || SA.HoldMode == ValueHoldMode.MinMaxHold)
                    {
                        //MaxHold spectrum
                        try
                        {
                            Point p1 = specPointToScreen(SA.maxHoldSpectrumPoints[i - 1], specRect);
                            Point p2 = specPointToScreen(SA.maxHoldSpectrumPoints[i], specRect);
                            pathMax.AddLine(p1, p2);
                        }
                        catch { }
                    }
                    if (SA.HoldMode == ValueHoldMode.MinHold || SA.HoldMode == ValueHoldMode.MinMaxHold)
                    {
                        //MinHold spectrum
                        try
                        {
                            Point p1 = specPointToScreen(SA.minHoldSpectrumPoints[i - 1], specRect);
                            Point p2 = specPointToScreen(SA.minHoldSpectrumPoints[i], specRect);
                            pathMin.AddLine(p1, p2);
                        }
                        catch
                        {
                        }
                    }
                }

                //Draw maximum spectrum
                if (pathMax.PointCount > 0)
                    g.DrawPath(_maxSpectrumPen, pathMax);

                //Draw minimum spectrum
                if (pathMin.PointCount > 0)
                    g.DrawPath(_minSpectrumPen, pathMin);

                // The graphics and both paths are disposed only on success; on an exception the
                // code goes straight to the log.
                g.Dispose();
                pathMin.Dispose();
                pathMax.Dispose();
            }
            catch (Exception e)
            {
                log("Hold Image draw Error : " + e.ToString());
            }

            System.GC.Collect();
        }

        private bool updateBuffer(Rectangle _specRect, bool resized)
        {
            bool updated = false;
            // SA.Position is read once, so the whole update works to one end index even if
            // acquisition moves on meanwhile.
            int lastPosition = SA.Position; //index number!!!!
            bool hasMarkers = false;

            // Any marker other than INFO turns on the per-point marker work below.
            foreach (SA_Marker m in Markers)
            {
                if (m.Type != Marker.INFO)
                {
                    hasMarkers = true;
                    break;
                }
            }

            bool inited = false;
            if (!_buffer.IsReady)
            {
                // initBuffer runs only while the buffer is not ready, and it rebuilds the whole
                // trace and the marker indexes.
                initBuffer(_specRect, resized);
                inited = true;
            }

            // The overlay is refreshed on every update, before any points are processed.
            updateOverlay(this.Width, this.Height, _specRect);

            _buffer.IsReady = true;
            int startIndex = _buffer.Position;
            int endIndex = lastPosition;

            // A buffer position past the acquisition position means a new sweep has started. This
            // call finishes the old sweep up to the end, and the position reset below makes the
            // next call start at 0. Example: 1000 points, buffer at 950, SA at 20 → indexes
            // 950..999 now, then 0..19 next time.
            if (_buffer.Position > lastPosition)
            {
                endIndex = _buffer.Points.Length;
            }
            else if (lastPosition == _buffer.Points.Length)
            {
                endIndex = _buffer.Points.Length;
            }

            // MaxMarkerLevel is the level found three marker sizes below the top of the spectrum
            // area, where the min, max and marker icons sit.
            if (inited)
            {
                int ph = _specRect.Y + (int)(3 * _markerSize);
                _buffer.MaxMarkerLevel = (int)Math.Ceiling(pointFromScreen(new PointF(0, ph), _specRect).Y); //3 markers for min-max and mkr
            }
            // After initialisation the whole trace is processed.
            if (inited)
            {
                startIndex = 0;
                endIndex = _buffer.Points.Length;
            }

            // Both clamps keep the loop inside the buffer and inside the points SA reports.
            if (endIndex > _buffer.Points.Length)
                endIndex = _buffer.Points.Length;

            if (SA.PointsCount < endIndex)
                endIndex = (int)SA.PointsCount;

            // A pass starting at index 0 begins a new sweep, so the per-sweep extremes are set to
            // the sentinels 1000 and -1000.
            if (startIndex == 0)
            {
                _buffer.MinInSweep = new Point(0, 1000);
                _buffer.MaxInSweep = new Point(0, -1000);
                _buffer.MaxPeakInSweep = new Point(0, -1000);
            }

            // A running extreme with X of 0 has never been set, so the whole trace is scanned
            // again.
            if (startIndex > 0 && (_buffer.Min.X == 0 || _buffer.Max.X == 0 || _buffer.MaxPeak.X == 0))
            {
                startIndex = 0;
            }

            // The hold image is redrawn when a pass reaches the last point with hold on and hold
            // data the same length as the buffer, or when no hold image exists yet.
            if (((SA.HoldMode != ValueHoldMode.None) && ((startIndex != endIndex) && (endIndex == _buffer.Points.Length) && (SA.maxHoldSpectrumPoints.Length == _buffer.Points.Length))) || (SA.HoldMode != ValueHoldMode.None && _minMaxHoldImg == null))
            {
                drawMinMaxHoldImage(_specRect, Width, Height);
            }

            try
            {
                for (int i = startIndex; i < endIndex; i++)
                {
                    updated = true;
                    Point raw_spec_point = new Point(0, 0);
                    // If SA now reports fewer points than this pass expects, the update stops and
                    // returns false. Otherwise a missing point is processed as (0,0).
                    try
                    {
                        raw_spec_point = SA.spectrumPoints[i];
                    }
                    catch (Exception)
                    {
                        if (SA.PointsCount < endIndex)
                        {
                            return false;
                        }
                    }

                    Point displayPoint = Point.Empty;
                    // Raw points are used with fewer than two samples, an empty stack, or imported
                    // data; otherwise the same integer mean as in initBuffer is used.
                    if (SA.SampleCount < 2 || SA.avgStack.Count < 1 || SA.ImportedMode == true) //no trace avg
                    {
                        _buffer.PathPoints[i] = specPointToScreen(raw_spec_point, _specRect);
                        _buffer.Points[i] = raw_spec_point;

                        displayPoint = raw_spec_point;
                    }
                    else //trace avg
                    {
                        int num = 0;
                        int power = 0;

                        foreach (Point[] p in SA.avgStack)
                        {
                            if (p != null)
                            {
                                num++;
                                power += p[i].Y + 0;
                            }
                        }
                        displayPoint = new Point(raw_spec_point.X, (power + raw_spec_point.Y) / (num + 1));
                        _buffer.Points[i] = displayPoint;

                        _buffer.PathPoints[i] = specPointToScreen(_buffer.Points[i], _specRect);
                    }

                    //3 Find all max, min and max peak points
                    if (_buffer.Points[i].Y > _buffer.MaxPeak.Y)
                        _buffer.MaxPeak = _buffer.Points[i];
                    // MaxPeak holds the highest display point seen, and MaxPeakInSweep the highest
                    // raw point in the current sweep.
                    if (raw_spec_point.Y > _buffer.MaxPeakInSweep.Y)
                        _buffer.MaxPeakInSweep = raw_spec_point;
                    // Revisiting MaxPeak's frequency at a level the sweep peak reaches lets the
                    // old peak go. Example: MaxPeak (5000,-20), sweep peak (3000,-35), new raw
                    // (5000,-40) → MaxPeak becomes (3000,-35).
                    if ((raw_spec_point.X == _buffer.MaxPeak.X) && _buffer.MaxPeakInSweep.Y >= raw_spec_point.Y)
                        _buffer.MaxPeak = _buffer.MaxPeakInSweep;

                    if (displayPoint.Y > _buffer.MaxInSweep.Y)
                        _buffer.MaxInSweep = displayPoint;
                    if (displayPoint.Y < _buffer.MinInSweep.Y)
                        _buffer.MinInSweep = displayPoint;

                    if (displayPoint.Y > _buffer.Max.Y)
                        _buffer.Max = displayPoint;
                    // Same release rule for Max, using the display level and the sweep maximum.
                    if ((displayPoint.X == _buffer.Max.X) && (_buffer.MaxInSweep.Y >= displayPoint.Y))
                        _buffer.Max = _buffer.MaxInSweep;

                    if (displayPoint.Y < _buffer.Min.Y)
                        _buffer.Min = displayPoint;

                    // Mirror rule for Min: at Min's frequency, a sweep minimum at or below the new
                    // level replaces it.
                    if ((displayPoint.X == _buffer.Min.X) && (_buffer.MinInSweep.Y <= displayPoint.Y))
                        _buffer.Min = _buffer.MinInSweep;

                    // Frequency markers whose index is processed in this pass follow the new
                    // level.
                    if (hasMarkers)
                    {
                        try
                        {
                            for (int j = 0; j < Markers.Count; j++)
                            {
                                if (Markers[j].Type == Marker.FREQ)
                                {
                                    if (i == Markers[j].FrequencyIndex)
                                    {
                                        Markers[j].LocationOnSpectrum = _buffer.Points[i];

                                        if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
                                        {
                                            if (j == 0)
                                            {
                                                // For the first marker on Sub3/V2, an import's
                                                // marker frequency, if not 0 or -1, overrides the X.
                                                // The level then comes from the previous point; at
                                                // index 0 that read throws and the exception is
                                                // printed.
                                                if (SA.ActiveImport != null && (int)SA.ActiveImport.MarkerFrequency != 0 && (int)SA.ActiveImport.MarkerFrequency != -1)
                                                {
                                                    try
                                                    {
                                                        Markers[j].LocationOnSpectrum = new Point((int)SA.ActiveImport.MarkerFrequency, _buffer.Points[i - 1].Y);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        Console.WriteLine(e);
                                                    }
                                                    continue;
                                                }
                                                try
                                                {
                                                    Markers[j].LocationOnSpectrum = _buffer.Points[i];
                                                }
                                                catch (Exception e)
                                                {
                                                    Console.WriteLine(e);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            Console.Write("marker point error");
                        }
                    }
                }

                //Checking spectrum against mask
                if (SA.RefLine != null && _showMaskStatus == true && SA.RefLine.Visible && ((endIndex - startIndex) > 0) && SA.RefLine.CompiledPoints != null && SA.RefLine.CompiledPoints.Length != 0)
                {
                    // isPassing runs only when the processed range overlaps the compiled mask in
                    // frequency: either end of the range inside the mask, or one range containing
                    // the other.
                    if (((_buffer.Points[startIndex].X >= SA.RefLine.CompiledPoints[0].X) && (_buffer.Points[startIndex].X <= SA.RefLine.CompiledPoints[SA.RefLine.CompiledPoints.Length - 1].X))
                        || ((_buffer.Points[endIndex - 1].X >= SA.RefLine.CompiledPoints[0].X) && (_buffer.Points[endIndex - 1].X <= SA.RefLine.CompiledPoints[SA.RefLine.CompiledPoints.Length - 1].X))
                        || ((_buffer.Points[startIndex].X >= SA.RefLine.CompiledPoints[0].X) && (_buffer.Points[endIndex - 1].X <= SA.RefLine.CompiledPoints[SA.RefLine.CompiledPoints.Length - 1].X))
                        || ((SA.RefLine.CompiledPoints[0].X >= _buffer.Points[startIndex].X) && (SA.RefLine.CompiledPoints[SA.RefLine.CompiledPoints.Length - 1].X <= _buffer.Points[endIndex - 1].X)))
                    {
                        _maskPassed = SA.RefLine.isPassing(_buffer.Points, (int)SA.FrequencyStep);
                    }
                }
            }
            catch (Exception ex)
            {
                log(ex.Message.ToString() + "\r\n" + ex.StackTrace);
            }

            // updatePath runs under a lock on the SpectrumPath object. Other code touching the
            // path must lock the same object to be kept out.
            lock (_buffer.SpectrumPath)
            {
                _buffer.updatePath();
            }

            // A free-running sweep that reached the last point starts over at 0.
            if (endIndex == _buffer.Points.Length && SA.SweepMode != SweepMode.Single)
            {
                _buffer.Position = 0;
            }
            else if (SA.SweepMode == SweepMode.Single && lastPosition < _buffer.Points.Length && _buffer.Position == _buffer.Points.Length)
            {
                // In single sweep the buffer is rewound only after it has reached the end and SA's
                // position is back inside the trace. A stopped sweep always rewinds; in every
                // other case the next call starts at lastPosition.
                _buffer.Position = 0;
            }
            else if (SA.SweepMode == SweepMode.Stop)
            {
                _buffer.Position = 0;
            }
            else
            {
                _buffer.Position = lastPosition;
            }
            return updated;
        }

        private object[] getPowerInBand(Rectangle _specRect)
        {
            // The label count is reset on every call, even when the power marker is off.
            _markerLabelsDrawn = 0;

            if (_powerMarkerEnabled)
            {
                //Case in which PiB hits the edge
                if (_powerMarkerFreq < SA.StartFrequency + 100 || _powerMarkerFreq > SA.EndFrequency - 100)
                {
                    // A power marker frequency within 100 of either span edge is moved to the
                    // center frequency and flagged as changed, so the signal check below runs.
                    _powerMarkerFreq = (int)SA.CenterFrequency;
                    _powerMarkerFreqChanged = true;
                    SA.TemporaryMessage = new object[] { "PiB - Too close to edge", 500 };
                }

                Point[] points = _buffer.Points;
                if (_powerMarkerMode == 0)
                {
                    //In case PiB is too close to edge
                    if (SA.Span < _powerMarkerBw)
                    {
                        // In fixed mode a bandwidth wider than the span is cut to the span and
                        // centered.
                        _powerMarkerBw = (int)SA.Span; _powerMarkerFreq = (int)SA.CenterFrequency; _powerMarkerFreqChanged = true;
                        SA.TemporaryMessage = new object[] { "PiB - Too close to edge", 500 };
                    }
                    //case if PiB bandwidth's edges are hitting SA's edges
                    else if (_powerMarkerFreq + (SA.Span * 0.05 / 2) > SA.EndFrequency || _powerMarkerFreq - (SA.Span * 0.05 / 2) < SA.StartFrequency)
                    {
                        // A window of 5% of the span, centred on the marker, must fit in the span.
                        // Example: span 1,000,000 gives a half-window of 25,000, so a marker
                        // within 25,000 of an edge is recentred.
                        _powerMarkerFreq = (int)SA.CenterFrequency; _powerMarkerFreqChanged = true;
                        SA.TemporaryMessage = new object[] { "PiB - Too close to edge", 500 };
                    }
                }
                try
                {
                    if (_specRect.Width < 1154)  //width of SA.cs hard coded to 1154
                    {
                        _markerLabelsDrawn = 1;
                    }

                    int centerFreq = _powerMarkerFreq;
                    int loFreq = centerFreq - (_powerMarkerBw / 2);
                    int hiFreq = centerFreq + (_powerMarkerBw / 2);

                    if (_powerMarkerMode == 1)
                    {
                        PointF centerPoint = new PointF();
                        int leftIndex = -1;
                        // Mode 1 finds the edges from the signal shape with a 10-unit level drop.
                        // If either edge is missing, it returns a result marked invalid whose
                        // first item is 0.
                        var bwpoints = getBwPoints(points, _powerMarkerFreq, 10, out leftIndex);

                        PointF firstPoint = bwpoints[1];
                        PointF secondPoint = bwpoints[2];
                        if (firstPoint == new PointF() || secondPoint == new PointF())
                        {
                            centerPoint = new PointF();
                            return new object[] { (int)centerPoint.X, -1, -1f, -1f, false };
                        }
                        else
                        {
                            // The band edges are frequencies (the X values), not array indexes.
                            loFreq = (int)bwpoints[1].X;
                            hiFreq = (int)bwpoints[2].X;
                        }
                    }

                    int numPointsInBand = 0;
                    int numActivePointsInBand = 0;

                    float max = -110;
                    float powerInBand = -1;

                    double powerInLinearSum = 0;
                    double divider = 1000;

                    // The default divider is 1000, or 10000 when MinimalFrequency is above 4.2e7.
                    // Sub3/V2 use the resolution bandwidth instead.
                    if (SA.MinimalFrequency > 4.2e7)
                    {
                        divider = 10000;
                    }

                    if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
                    {
                        divider = SA.ResolutionBandwidth;
                    }

                    for (int i = 0; i < points.Length; i++)
                    {
                        if (points[i].X >= loFreq && points[i].X <= hiFreq)
                        {
                            numPointsInBand++;

                            // Only right after a frequency change, points within 5 of the display
                            // floor are counted as lacking signal.
                            if (_powerMarkerFreqChanged && points[i].Y <= SA.MinimumPower + 5)
                            {
                                numActivePointsInBand++;
                            }

                            // Levels are treated as decibels and turned into linear power,
                            // 10^(Y/10), so they can be summed.
                            powerInLinearSum += Math.Pow(10, (points[i].Y / 10.0));

                            if (points[i].Y > max)
                            {
                                max = points[i].Y;
                            }
                        }
                        // The loop stops at the first point above hiFreq, so the points must be in
                        // ascending frequency order.
                        if (points[i].X > hiFreq) { break; }
                    }

                    if (_powerMarkerFreqChanged)
                    {
                        // Over half of the band points near the floor shows the "no valid signal"
                        // message. With no points in the band the ratio is NaN and the message is
                        // not shown. The flag is cleared either way.
                        if (((double)numActivePointsInBand / (double)numPointsInBand) > 0.50)
                        {
                            SA.TemporaryMessage = new object[] { "PiB - no valid signal detected", 3000 };
                        }
                        _powerMarkerFreqChanged = false;
                    }

                    // Band power is the mean linear power per point scaled by band width over
                    // divider. Example: three points at -30 each give 0.001 each, so the sum is
                    // 0.003 and the mean is 0.001. With hiFreq - loFreq = 2000 and divider =
                    // 1000 this becomes 0.002, and 10*log10 rounds it to -27.
                    double powerInBandInLinear = ((hiFreq - loFreq) / divider) * powerInLinearSum / numPointsInBand;

                    // The band power is rounded to whole decibels before it is stored and
                    // returned.
                    powerInBand = (float)(Math.Round(10 * Math.Log10(powerInBandInLinear), 0));

                    PiBValue = powerInBand;

                    // On Sub3/V2, a marker bandwidth narrower than the resolution bandwidth still
                    // updates PiBValue, but the returned result is marked invalid.
                    if ((SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString()) && _powerMarkerBw < divider)
                    {
                        return new object[] { _powerMarkerFreq, -1, -1f, -1f, false };
                    }
                    else
                    {
                        return new object[] { loFreq, hiFreq, max, powerInBand, true };
                    }
                }
                catch (Exception e)
                {
                    // Any failure sets PiBValue to -1 and returns an invalid result at the marker
                    // frequency.
                    log("Power calc error : " + e.ToString());
                    PiBValue = -1;
                    return new object[] { _powerMarkerFreq, -1, -1f, -1f, false };
                }
            }
            else
            {
                return null;
            }
        }

        private void abortOverlayDrawProcess()
        {
            // Sets the stop flag and waits in 10 ms steps until every background overlay draw has
            // lowered the counter. The caller blocks until then. The flag stays set, and any
            // background draw that starts afterwards quits at its first in-span point.
            _stopOverlayCalc = true;
            while (_activeOverlayThreads > 0)
            {
                Thread.Sleep(10);
                _stopOverlayCalc = true;
            }
            // Once the waits end the counter is forced to 0, and the draw process and the cached
            // overlay are dropped.
            _activeOverlayThreads = 0;

            _overlayDrawProcess = null;
            _overlay = null;
        }

        /// <summary>
        /// Gets the color to be used for drawing the overlay based on the supplied value, where 
        /// 0=lowest and 510=highest value.
        /// </summary>
        /// <param name="value">Value between 0..510 for determination of the color to be drawn.</param>
        /// <returns>The color for an overlay line drawn based on this value.</returns>
        private Color getOverlayColor(int value)
        {
            // Values of 1 or less fall through to plain blue.
            Color color = Color.Blue;

            try
            {
                if (value > 1)
                {
                    //Blue to Cyan
                    if (value < 128)
                    {
                        // Example: 64 gives (0,64,255).
                        return Color.FromArgb(255, 0, value, 255);
                    }

                    //CyanToGreen
                    if (value >= 128 && value < 256)
                    {
                        // Green stays at 128 and blue falls from 255 to 1. Example: 200 gives
                        // (0,128,111).
                        return Color.FromArgb(255,
                            0,
                            128,
                            511 - value * 2);
                    }

                    //Green to Yellow to Red
                    if (value >= 256 && value < 512)
                    {
                        // Example: 400 gives (144,55,0).
                        return Color.FromArgb(255, value - 256, (511 - value) / 2, 0);
                    }

                    // Values of 512 and above are pure red.
                    return Color.FromArgb(255, 255, 0, 0);
                }
            }
            catch
            {
                log("color error " + value);
            }
            return color;
        }

        //if AllowAbort -> operating at a background thread
        private void drawOverlay(Image drawTo, Rectangle specRect, bool allowAbort)
        {
            // For each overlay point in the span, draws vertical lines from the display floor up
            // to the stored levels, one line per run of equal levels, with colors from
            // getOverlayColor. Foreground calls report progress through _overlayProgress.
            // Background calls poll _stopOverlayCalc and lower _activeOverlayThreads on each path
            // out.
            Graphics overlayGraphics = Graphics.FromImage(drawTo);
            // The clip is one pixel larger than the spectrum area, so lines on its right and
            // bottom edges are kept.
            Rectangle rectangle = new Rectangle(specRect.X, specRect.Y, specRect.Width + 1, specRect.Height + 1);
            overlayGraphics.Clip = new Region(rectangle);

            //number of overlay curves
            float traceCount = SA.Overlay.CurveCount;
            // 510 is the top of the color scale given to getOverlayColor.
            float lineColorValue = 510f;

            if (!allowAbort)
            {
                _overlayProgress = 0;
            }

            try
            {
                foreach (SCC_CompilerPoint cPoint in SA.Overlay.Overlay)
                {
                    if ((cPoint.Freq >= SA.StartFrequency) && (cPoint.Freq <= SA.EndFrequency))
                    {
                        if (!allowAbort)
                        {
                            _overlayProgress++;
                        }

                        // The stop flag is checked once per in-span overlay point, so an abort
                        // takes effect at the next frequency.
                        if (_stopOverlayCalc && allowAbort)
                        {
                            overlayGraphics.Dispose();
                            _activeOverlayThreads--;
                            return;
                        }

                        //If the overlay spec has been deleted while drawing - dont draw it
                        if (SA.Overlay == null)
                        {
                            // If the overlay is removed during drawing, both cached images are
                            // cleared and nothing more is drawn.
                            _overlay = null;
                            _exportOverlay = null;
                            overlayGraphics.Dispose();
                            if (allowAbort)
                            {
                                _activeOverlayThreads--;
                            }
                            return;
                        }

                        // A frequency with no levels draws nothing.
                        if (cPoint.Points.Length == 0)
                        {
                            continue;
                        }

                        int overlayLevel = 0;
                        int minLevel = (int)SA.MinimumPower;

                        int pointLength = cPoint.Points.Length;
                        int lineSameCounter = 0;
                        //Loop through found points and draw, skip the one after limit
                        for (int j = 0; j < pointLength + 1; j++)
                        {
                            // j runs one past the last index, so the final run of levels is still
                            // drawn; that last step reads no point.
                            if (j < cPoint.Points.Length)
                            {
                                //init with first
                                if (lineSameCounter == 0)
                                {
                                    // Levels are read from the end of the array backwards, with
                                    // RefOffset applied.
                                    overlayLevel = cPoint.Points[pointLength - j - 1].Y + SA.RefOffset;
                                    lineSameCounter++;

                                    if (j < pointLength - 1)
                                    {
                                        continue;
                                    }
                                }

                                //determine same line traces
                                if (cPoint.Points[pointLength - j - 1].Y + SA.RefOffset == overlayLevel)
                                {
                                    // Equal levels extend the current run instead of drawing
                                    // again.
                                    lineSameCounter++;

                                    if (j < pointLength - 1)
                                    {
                                        continue;
                                    }
                                }
                            }

                            int lineColorValueInt= 1;
                            float curveNumPercentageValue= 1f;
                            // The color grows with j relative to the curve count and is capped at
                            // full scale. Example: 11 curves and j = 6 → 5/10 = 0.5 → 255 →
                            // (0,128,1). For j of 1 or less the value 1 gives blue.
                            if (j > 1)
                            {
                                curveNumPercentageValue = (j - 1.0f) / (traceCount - 1f);
                                if (curveNumPercentageValue > 1f)
                                    curveNumPercentageValue = 1f;

                                lineColorValueInt = (int)(curveNumPercentageValue * lineColorValue);
                            }

                            Pen overlayPen = new Pen(getOverlayColor(lineColorValueInt), 1f); ;

                            // The line goes from the display floor to the run's level at the
                            // overlay frequency.
                            overlayGraphics.DrawLine(overlayPen, specPointToScreen(new Point((int)cPoint.Freq, minLevel), specRect), specPointToScreen(new Point((int)cPoint.Freq, overlayLevel), specRect));
                            overlayPen.Dispose();
                            if (j < cPoint.Points.Length)
                            {
                                overlayLevel = cPoint.Points[pointLength - j - 1].Y + SA.RefOffset;
                            }

                            lineSameCounter = 1;
                        }                           
                    }
                    // Once past the span end the loop stops, so the overlay points are expected in
                    // ascending frequency order.
                    if (cPoint.Freq > SA.EndFrequency)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                log("Overlay Error : " + e.Message.ToString() + " trace " + e.StackTrace);
                // After an error the cached overlay is cleared if it is this image, and the
                // overdraw step below is skipped.
                if (drawTo.Equals(_overlay))
                {
                    _overlay = null;
                }
                drawTo = null;
            }

            //overdraw each spec point in overlayBitmap if (#points < spec width)
            if (drawTo != null)
            {
                float pixelPerPoint = 0;
                if (specRect.Width > 0)
                {
                    // When one trace point is wider than one pixel, the drawn lines are widened by
                    // shifted copies.
                    pixelPerPoint = specRect.Width / SA.PointsCount;
                }

                if (pixelPerPoint > 1)
                {
                    // A copy of the image is taken first, so each shift draws the original lines
                    // and the copies do not pile up.
                    Bitmap b = new Bitmap(drawTo);
                    overlayGraphics.Clip = new Region(new Rectangle(specRect.X, specRect.Y, specRect.Width + 1, specRect.Height + 1));

                    float d = pixelPerPoint;
                    float d2 = 0;

                    // At 3 or more pixels per point the widening is split between both sides.
                    // Example: width 1000 and 200 points give 5, so d = d2 = 2.5. Math.Round
                    // rounds to even and gives 2, so there are copies shifted 1 and 2 pixels right
                    // and left. At 2 pixels per point, copies shift only to the right.
                    if (pixelPerPoint >= 3)
                    {
                        d = d2 = pixelPerPoint / 2;
                    }

                    //overdraw right (progresses 1 to the right)
                    for (int i = 0; i < Math.Round(d); i++)
                    {
                        // Each pass shifts the whole copy one more pixel right.
                        overlayGraphics.DrawImage(b, new Point(i + 1, 0));
                        log("ovedraw right");
                    }

                    if (d2 > 0)
                    {
                        //overdraw left (progresses 1 to left)
                        for (int i = 0; i < Math.Round(d2); i++)
                        {
                            overlayGraphics.DrawImage(b, new Point(-1 * (i + 1), 0));
                            log("ovedraw left");
                        }
                    }
                    log("Overdraw : Right = " + d + " Left = " + d2);
                    b.Dispose();
                }
            }
            overlayGraphics.Dispose();

            // Background runs lower the active-thread count that abortOverlayDrawProcess waits on.
            if (allowAbort)
            {
                _activeOverlayThreads--;
            }

            if (!allowAbort)
            {
                // A foreground run sets the progress to the full point count when it finishes,
                // even after an error.
                _overlayProgress = (int)SA.PointsCount;
            }
            return;
        }
    }
}
