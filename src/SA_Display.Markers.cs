/*
 * Draws the marker and readout overlays of the spectrum plot with GDI+: the RBW/VBW text, the
 * power-marker band and its label, one info row per marker, the balloon-shaped marker icons with
 * their edge connector, and the boxed frequency indicators. Positions in spectrum units
 * (frequency, dBm) go through specPointToScreen into the plot rectangle, while text is laid out
 * with fixed pixel offsets plus measured string widths. Editing state shared across the class
 * (_propertyInEdit, _valueInEdit, _blinkOn, _propertyInEditState) decides when typed text replaces
 * formatted values and when a blinking outline is drawn. drawMarkerInfo stacks its rows using the
 * _markerLabelsDrawn counter, so that counter's value before each call fixes the row. Most methods
 * switch the Graphics to anti-aliasing for their shapes and set it back to SmoothingMode.None
 * before returning.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.ComponentModel;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// A spectrum analyzer display modeling the real life hand-held spectrum analyzer.
    /// </summary>
    public partial class SA_Display : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Writes the resolution and video bandwidth readouts in the bottom-left corner of the
        /// plot, RBW 50 px and VBW 25 px above the bottom edge, both 3 px in from the left edge.
        /// </summary>
        private void drawRVMessages(Graphics grfx, Rectangle _specRect, RBW Rbw, VBW Vbw)
        {
            int rbwStrW = getStringSize("RBW : " + (int)Rbw + " kHz", _unitFont).Width;
            if (SA.Family == SpectrumFamily.V2.ToString() && Rbw == RBW.RBW_1000)
            {
                rbwStrW = getStringSize("RBW : " + (int)Rbw / 1000 + " MHz", _unitFont).Width;
            }
            int vbwStrW = getStringSize("VBW : " + (int)Vbw + " kHz", _unitFont).Width;
            if (rbwStrW % 2 != 0) rbwStrW++; //ensure an even width to avoid off-by 1 pixels
            if (vbwStrW % 2 != 0) vbwStrW++; //ensure an even width to avoid off-by 1 pixels

            // Only the V2 family shows the RBW_1000 setting in MHz; the enum's integer value goes
            // through integer division by 1000, so a value of 1000 would read "RBW : 1 MHz". Every
            // other combination prints the raw integer in kHz.
            if (SA.Family == SpectrumFamily.V2.ToString() && Rbw == RBW.RBW_1000)
            {
                grfx.DrawString("RBW : " + (int)Rbw / 1000 + " MHz", _saPropertyUnitFont, _REFBrush,
                    new PointF(_specRect.Left + 3, _specRect.Bottom - 50));
            }
            else
            {
                grfx.DrawString("RBW : " + (int)Rbw + " kHz", _saPropertyUnitFont, _REFBrush,
                    new PointF(_specRect.Left + 3, _specRect.Bottom - 50));
            }
            // VBW has no MHz case and is always printed in kHz.
            grfx.DrawString("VBW : " + (int)Vbw + " kHz", _saPropertyUnitFont, _REFBrush,
                new PointF(_specRect.Left + 3, _specRect.Bottom - 25));
        }

        /// <summary>
        /// Fills the band covered by the power marker. Without valid data, a fixed-position power marker
        /// is drawn around its set frequency and bandwidth, reaching up to the maximum power.
        /// </summary>
        /// <param name="grfx">The GDI+ Graphics class to draw on</param>
        /// <param name="start">The starting frequency covered by the power mask</param>
        /// <param name="end">The ending frequency covered by the power mask</param>
        /// <param name="peak">The peak power in the range covered by this power mask.</param>
        /// <param name="valid">False if we could not gather data</param>
        /// <param name="calculatedPower">The calculated power of the signal level</param>
        private void drawBwIndicator(Graphics grfx, int start, int end, float peak, float calculatedPower, bool valid, Rectangle _specRect)
        {
            // With valid data the band spans the measured start..end frequencies and runs from the
            // bottom of the scale up to the peak. Corners are cast to int, so a fractional dBm
            // peak is truncated before conversion to screen coordinates.
            if (valid)
            {
                float top = peak;
                // Clamps the top to the scale maximum so a peak above the visible range does not
                // fill past the top of the plot.
                if (top > SA.MaximumPower)
                {
                    top = SA.MaximumPower;
                }
                grfx.FillPolygon(_powerMarkerFillBrush, new PointF[]
                {
                    specPointToScreen(new Point(start, (int)SA.MinimumPower), _specRect),
                    specPointToScreen(new Point(start, (int)top), _specRect),
                    specPointToScreen(new Point(end, (int)top), _specRect),
                    specPointToScreen(new Point(end, (int)SA.MinimumPower), _specRect)
                });
                // Returning here keeps the fixed-position fallback below from also being drawn
                // over a valid band.
                return;
            }

            // Without valid data, only fixed-position mode draws anything: a full-height band
            // centred on the set frequency. The half-width uses integer division, so a marker at
            // 2400 with bandwidth 21 covers 2390..2410. In other modes an invalid measurement
            // leaves the band undrawn.
            if (_powerMarkerMode == (int)PowerMarkerMode.FixedPosition)
            {
                float top = SA.MaximumPower;
                grfx.FillPolygon(_powerMarkerFillBrush, new PointF[]
                {
                    specPointToScreen(new Point(_powerMarkerFreq - _powerMarkerBw / 2, (int)SA.MinimumPower), _specRect),
                    specPointToScreen(new Point(_powerMarkerFreq - _powerMarkerBw / 2, (int)top), _specRect),
                    specPointToScreen(new Point(_powerMarkerFreq + _powerMarkerBw / 2, (int)top), _specRect),
                    specPointToScreen(new Point(_powerMarkerFreq + _powerMarkerBw / 2, (int)SA.MinimumPower), _specRect)
                });
            }
        }

        /// <summary>
        /// Draws the power marker information: its frequency, the calculated power and the bandwidth,
        /// which is either set manually (fixed-position mode) or derived from the measured range.
        /// </summary>
        /// <param name="grfx">The GDI+ Graphics class to draw on</param>
        /// <param name="start">The starting frequency covered by the power mask</param>
        /// <param name="end">The ending frequency covered by the power mask</param>
        /// <param name="peak">The peak power in the range covered by this power mask.</param>
        /// <param name="valid">False if we could not gather data</param>
        /// <param name="calculatedPower">The calculated power of the signal level</param>
        private void drawPowerMarker(Graphics grfx, int start, int end, float peak, float calculatedPower, bool valid, Rectangle _specRect)
        {
            // Assembles the label as separate fragments so drawPowerInfoLabel can give each piece
            // its own colour and position.
            string name = "PiB ";
            string left = "(";
            // While the marker frequency is being edited, the raw typed text is shown instead of
            // the formatted frequency.
            string freq = (_propertyInEdit == SAProperty.PMFreq) ? _valueInEdit :
                          (SA.getFreqString(_powerMarkerFreq, false));
            string unit = SA.Unit.ToString() + " )";
            // Power is rounded to a whole dBm with the invariant culture so the sign and digits do
            // not vary by locale. Math.Round rounds halves to even, so -42.5 shows as "-42" and
            // -42.6 as "-43". Invalid data shows "N/A".
            string value = " : " + (valid ? (Math.Round(calculatedPower, 0).ToString(CultureInfo.InvariantCulture)) : "N/A");
            string unitV = " dBm";
            string bwValue = "";

            // In fixed-position mode the bandwidth is the set value, or the typed text while it is
            // being edited; without valid data it reads "N/A".
            if (_powerMarkerMode == (int)PowerMarkerMode.FixedPosition)
            {
                bwValue = " @ " + ((_propertyInEdit == SAProperty.PMBW) ? _valueInEdit :
                                   (valid ? SA.getFreqStringMhz(_powerMarkerBw, false) :
                                    "N/A"));
            }
            else
            {
                // In auto mode the bandwidth is the measured span end - start, so it follows
                // whatever range the caller detected.
                bwValue = valid ? (" @ " + SA.getFreqStringMhz(end - start, false)) :
                                  " N/A";
            }
            // The suffix tells the user whether the bandwidth came from the fixed setting
            // ("Manual") or from measurement ("Auto").
            string bwUnit = "MHz BW(" + ((_powerMarkerMode == (int)PowerMarkerMode.FixedPosition) ? "Manual)" : "Auto)");

            // The label counts as being edited when either the power marker frequency or its
            // bandwidth is in edit, so one outline covers both fields.
            drawPowerInfoLabel(grfx, name, left, freq, unit, value, unitV,
                (_propertyInEdit == SAProperty.PMFreq) || (_propertyInEdit == SAProperty.PMBW),
                bwValue, bwUnit, _specRect);
        }

        /// <summary>
        /// Draw the power marker frequency, power and bandwidth labels on the display
        /// </summary>
        private void drawPowerInfoLabel(Graphics grfx, string name, string left, string freq, string unit,
                string value, string unitV, bool inEdit, string bwValue, string bwUnit, Rectangle _specRect)
        {
            // The label row sits 14 px below the top of the plot and 60 px in from its left edge,
            // on the same baseline as the first marker info row.
            int baseline = _specRect.Y + 2 + 12;
            int startX = _specRect.X + 60;
            int height = 26;
            // The measured widths of the variable-length fragments push the later fragments right,
            // so a long frequency or bandwidth string does not overlap the text after it.
            Size freqWidth = getStringSize(freq, _markerInfoFont);
            Size bwValueWidth = getStringSize(bwValue, _markerInfoFont);
            Size bwUnitWidth = getStringSize(bwUnit, _markerInfoFont);

            // Text and the rounded outline are drawn anti-aliased; the vertical guide line further
            // down is drawn after smoothing is switched off.
            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            //Draw name
            grfx.DrawString(name, _markerInfoFont, _powerMarkerNameBrush, new Rectangle(startX, baseline, 60, height), _drawCenter);
            //Draw (
            grfx.DrawString(left, _markerInfoFont, _labelColorUnitDark, new Rectangle(startX + 50, baseline, 10, height), _drawCenter);

            //Draw center frequency
            grfx.DrawString(freq, _markerInfoFont, _labelColorUnit, new Rectangle(startX + 50, baseline, freqWidth.Width + 10, height), _drawRight);

            //Draw 'MHz'
            grfx.DrawString(unit, _markerInfoFont, _labelColorUnitDark, new Rectangle(startX + 58 + freqWidth.Width, baseline, 70, height), _drawCenter);

            //Draw ': power'
            grfx.DrawString(value, _markerInfoFont, _labelColorUnit, new Rectangle(startX + 110 + freqWidth.Width, baseline, 80, height), _drawCenter);
            // The " dBm" unit starts 60 px after the power value's box, relative to the same
            // frequency-width shift.
            grfx.DrawString(unitV, _markerInfoFont, _labelColorUnitDark, new Rectangle(startX + 170 + freqWidth.Width, baseline, 70, height), _drawCenter);

            //Draw 'BW : (n) 'MHz BW
            grfx.DrawString(bwValue, _markerInfoFont, _labelColorUnit, new Rectangle(startX + 215 + freqWidth.Width, baseline, bwValueWidth.Width + 10, height), _drawRight);
            // The bandwidth unit is placed after the bandwidth value using that value's measured
            // width, so both move together as the number changes length.
            grfx.DrawString(bwUnit, _markerInfoFont, _labelColorUnitDark, new Rectangle(startX + 210 + 15 + bwValueWidth.Width + freqWidth.Width, baseline, bwUnitWidth.Width + 20, height), _drawLeft);

            // The outline is drawn only on frames where _blinkOn is set, so it flashes as that
            // flag toggles between repaints.
            if (inEdit)
            {
                if (_blinkOn)
                {
                    int roundRadius = 10;
                    int tOffset = 0;
                    Rectangle r = new Rectangle(new Point(startX, baseline),
                        new Size(245 + freqWidth.Width + bwValueWidth.Width + bwUnitWidth.Width, height));
                    r.Inflate(tOffset, tOffset);

                    using (GraphicsPath p = getRoundedRectangle(r, roundRadius)) using (Pen pen = new Pen(_propertyInEditColors[_propertyInEditState], 2)) grfx.DrawPath(pen, p);
                }
            }

            // Smoothing is turned off before the guide line so the one-pixel vertical line stays
            // sharp.
            grfx.SmoothingMode = SmoothingMode.None;

            // The guide line appears only while editing and only when the typed text has something
            // besides leading dots, so an empty entry or one that is only "." draws no line.
            if (inEdit && _valueInEdit.TrimStart('.').Length > 0)
            {
                int xCoord = -1;
                if (_propertyInEdit == SAProperty.PMFreq)
                {
                    xCoord = _powerMarkerFreq;
                }
                else
                {
                    xCoord = _powerMarkerFreq;
                }
                // The bounds test is strict, so a marker frequency exactly at the start or end of
                // the visible span draws no line. The line runs the full height of the scale.
                if (xCoord > SA.StartFrequency && xCoord < SA.EndFrequency)
                {
                    using (Pen pen = new Pen(_propertyInEditColors[_propertyInEditState], 1)) grfx.DrawLine(pen,
                        specPointToScreen(new Point(xCoord, (int)SA.MinimumPower), _specRect),
                        specPointToScreen(new Point(xCoord, (int)SA.MaximumPower), _specRect));
                }
            }
        }

        #region New Marker Control

        /// <summary>
        /// Draws the marker info row in the top right corner of the spectrum plot.
        /// Each further marker info row is placed one row below the previous one.
        /// </summary>
        /// <param name="grfx"> The GDI+ Graphics class to draw on</param>
        /// <param name="markerIndex">0,1,2, etc for varying markers</param>
        /// <param name="markerPosition">The freq and dBm at this marker (x and y)</param>
        /// <param name="marker1Position">The freq and dBm at the first marker (x and y)</param>
        /// <param name="_specRect">The rectangle in which display is performed</param>
        /// <param name="delta">Draw as a delta relative to the marker M1 if set to true</param>
        private void drawMarkerInfo(Graphics grfx, int markerIndex, PointF markerPosition, PointF marker1Position, Rectangle _specRect, bool delta)
        {
            // The frequency text follows three cases. While this marker's property is in edit and
            // the marker is a frequency type, the typed text is shown. In delta mode the offset
            // from M1 is prefixed with "Δ ". Otherwise the absolute frequency is shown. The edit
            // check relies on property value 1 + markerIndex belonging to this marker.
            string name = Markers[markerIndex].Type.ToString(), //Freq
                id = markerShortName(markerIndex), // 1...6 etc
                freq = (((int)(_propertyInEdit) == (1 + markerIndex) && Markers[markerIndex].Type == Marker.FREQ) ? //Freq 12245 or 2.4566
                            (delta ? "Δ " + _valueInEdit :
                                    _valueInEdit) :
                        (delta ? "Δ " + SA.getFreqString(markerPosition.X - marker1Position.X, false) :
                                SA.getFreqString(markerPosition.X, false))),
                freqUnit;

            // A formatted result of "0.00" or "0" is replaced by the absolute frequency. A delta
            // marker sitting on M1's frequency therefore shows its own frequency without the Δ
            // prefix and, through the Δ checks below, in the normal text colour.
            if (freq == "0.00" || freq == "0")
            {
                freq = SA.getFreqString(markerPosition.X, false);
            }

            freqUnit = SA.Unit.ToString(); //Dbm
            // Power is rounded to two decimals. In delta mode it is the difference to M1, so
            // markers at -30.456 and -40.1 dBm give "Δ 9.64".
            string power = delta ? "Δ " + Math.Round(markerPosition.Y - marker1Position.Y, 2).ToString(CultureInfo.InvariantCulture) :(Math.Round(markerPosition.Y, 2).ToString(CultureInfo.InvariantCulture));

            // holdBoxes is the number of hold readout boxes: one for min or max hold, two for min/max
            // hold. It also widens the edit outline through drawWidth.
            int holdBoxes = 0;
            switch (SA.HoldMode)
            {
                case ValueHoldMode.MaxHold:
                    holdBoxes = 1;
                    break;
                case ValueHoldMode.MinHold:
                    holdBoxes = 1;
                    break;
                case ValueHoldMode.MinMaxHold:
                    holdBoxes = 2;
                    break;
                default:
                    holdBoxes = 0;
                    break;
            }

            // The row's left edge is measured back from the plot's right edge: 365 px for the
            // fixed fields plus 60 px per hold box. A plot from x=0 with width 1000 in min/max
            // hold gives 1000-365-120 = 515.
            int offsetMax = (_specRect.X + _specRect.Width) - 350 - 15 - 60 * holdBoxes;

            Point start =
                new Point(offsetMax,
                          _specRect.Y + 2 + 12);

            //Marker spacing
            int rowHeight = 26;
            //Marker icon and value height
            int valueHeight = 26;
            int drawHeight = 24;
            int drawWidth = 60 * holdBoxes;
            // Each call moves one 26 px row further down, so _markerLabelsDrawn must be zero
            // before the first row of a frame or the rows keep sliding down.
            Point drawPoint = new Point(start.X, start.Y + (_markerLabelsDrawn * rowHeight));

            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            //Draw label for name (e.g. "Freq", "Phase", etc)
            grfx.DrawString(name, _markerTypeFont, _labelColorUnitDark,
                new Rectangle(drawPoint.X, drawPoint.Y,
                             50, rowHeight), _drawRight);

            //Draw ball for index
            Rectangle idRect = new Rectangle(new Point(drawPoint.X + 55, drawPoint.Y + (rowHeight - drawHeight) / 2), new Size(drawHeight, drawHeight));
            // The ball is 24 px inside a 26 px row, so (26-24)/2 centres it with 1 px above and
            // below.
            grfx.FillEllipse(_markerColors[markerIndex], idRect);
            idRect.Location = new Point(idRect.Location.X, idRect.Location.Y);
            // Every id is nudged 1 px down, and ids other than "C" also 1 px right, to centre the
            // glyph in the ball. drawMarker applies the same horizontal offset.
            if (id != "C")
            {
                idRect.X += 1;
            }
            idRect.Y += 1;
            //Draw id of marker ("M1" etc) - inside that circle.
            grfx.DrawString(id, _markerLabelFont, _labelColorUnit, idRect, _drawCenter);

            //Draw frequency value
            if (freq.Contains("Δ"))
            {
                grfx.DrawString(freq, _markerInfoFont, _markerColors[0],
                    new Rectangle(drawPoint.X + 65, drawPoint.Y,
                                 130, rowHeight), _drawRight);
            }
            else
            {
                grfx.DrawString(freq, _markerInfoFont, _labelColorUnit,
                    new Rectangle(drawPoint.X + 65, drawPoint.Y,
                                 130, rowHeight), _drawRight);
            }

            //Draw unit (e.g. "MHz", "°", etc)
            grfx.DrawString(freqUnit, _markerInfoFont, _labelColorUnitDark,
                new Rectangle(drawPoint.X + 170, drawPoint.Y,
                             80 + 20, rowHeight), _drawCenter);

            // The power value uses the same rule: a delta reading is drawn in marker 0's colour.
            if (power.Contains("Δ"))
            {
                grfx.DrawString(power, _markerInfoFont, _markerColors[0],
                    new Rectangle(drawPoint.X + 245, drawPoint.Y,
                                 60, rowHeight), _drawRight);
            }
            else
            {
                grfx.DrawString(power, _markerInfoFont, _labelColorUnit,
                    new Rectangle(drawPoint.X + 245, drawPoint.Y,
                                 60, rowHeight), _drawRight);
            }
            //Draw power unit
            string powerUnit = (delta ? "dB" : "dBm");
            // The unit box is 80 px wide for "dB" and 100 px for "dBm". Both are centred from the
            // same left edge, so the two units land at slightly different centres.
            grfx.DrawString(powerUnit, _markerInfoFont, _labelColorUnitDark,
                new Rectangle(drawPoint.X + 280, drawPoint.Y,
                             delta ? 80 : 100, rowHeight), _drawCenter);

            // Hold readouts are small pills starting 360 px into the row, one for min or max hold
            // and two for min/max hold.
            if (holdBoxes != 0)
            {
                // If no hold point's X equals the marker frequency exactly, the readout falls back
                // to the edge of the scale, minimum for the min pill and maximum for the max pill.
                // Delta then shows that edge minus M1's power.
                float minHoldPower = SA.MinimumPower;
                float maxHoldPower = SA.MaximumPower;
                float minHoldDelta = SA.MinimumPower;
                float maxHoldDelta = SA.MaximumPower;

                string minHoldText = "";
                string maxHoldText = "";

                if (SA.HoldMode == ValueHoldMode.MinHold)
                {
                    // The whole array is scanned and the last point with an exactly equal float X
                    // wins; there is no nearest-point matching.
                    for (int i = 0; i < SA.minHoldSpectrumPoints.Length; i++)
                    {
                        if (SA.minHoldSpectrumPoints[i].X == markerPosition.X)
                        {
                            minHoldPower = SA.minHoldSpectrumPoints[i].Y;
                            minHoldDelta = SA.minHoldSpectrumPoints[i].Y - marker1Position.Y;
                        }
                    }

                    minHoldText = (delta ? "Δ " + Math.Round(minHoldDelta, 2).ToString(CultureInfo.InvariantCulture) :
                                                Math.Round(minHoldPower, 2).ToString(CultureInfo.InvariantCulture));

                    // The pill is 45x18 px, inset 3 px from the row top; the text box spans the
                    // full 26 px row so the value is centred over the pill.
                    Rectangle rectmin = new Rectangle(drawPoint.X + 360, drawPoint.Y + 3, 45, valueHeight - 8);
                    using (GraphicsPath p = getRoundedRectangle(rectmin, 8)) grfx.FillPath(_minSpectrumPen.Brush, p);
                    grfx.DrawString(minHoldText, _markerTypeFont, _labelColorUnitDark,
                                        new Rectangle(drawPoint.X + 360, drawPoint.Y,
                                        45, valueHeight), _drawCenter);
                }
                else if (SA.HoldMode == ValueHoldMode.MaxHold)
                {
                    for (int i = 0; i < SA.maxHoldSpectrumPoints.Length; i++)
                    {
                        if (SA.maxHoldSpectrumPoints[i].X == markerPosition.X)
                        {
                            maxHoldPower = SA.maxHoldSpectrumPoints[i].Y;
                            maxHoldDelta = SA.maxHoldSpectrumPoints[i].Y - marker1Position.Y;
                        }
                    }
                    maxHoldText = (delta ? "Δ " + Math.Round(maxHoldDelta, 2).ToString(CultureInfo.InvariantCulture) :
                                                Math.Round(maxHoldPower, 2).ToString(CultureInfo.InvariantCulture));

                    Rectangle rectmax = new Rectangle(drawPoint.X + 360, drawPoint.Y + 3, 45, valueHeight - 8);
                    using (GraphicsPath p = getRoundedRectangle(rectmax, 8)) grfx.FillPath(_maxSpectrumPen.Brush, p);
                    grfx.DrawString(maxHoldText, _markerTypeFont, _labelColorUnitDark,
                                        new Rectangle(drawPoint.X + 360, drawPoint.Y,
                                        45, valueHeight), _drawCenter);
                }
                else if (SA.HoldMode == ValueHoldMode.MinMaxHold)
                {
                    // Matching uses only the max-hold X values and then reads the min-hold array
                    // at the same index. This relies on both arrays having the same length and
                    // point order.
                    for (int i = 0; i < SA.maxHoldSpectrumPoints.Length; i++)
                    {
                        if (SA.maxHoldSpectrumPoints[i].X == markerPosition.X)
                        {
                            minHoldPower = SA.minHoldSpectrumPoints[i].Y;
                            maxHoldPower = SA.maxHoldSpectrumPoints[i].Y;
                            minHoldDelta = SA.minHoldSpectrumPoints[i].Y - marker1Position.Y;
                            maxHoldDelta = SA.maxHoldSpectrumPoints[i].Y - marker1Position.Y;
                        }
                    }

                    minHoldText = (delta ? "Δ " + Math.Round(minHoldDelta, 2).ToString(CultureInfo.InvariantCulture) :
                                                Math.Round(minHoldPower, 2).ToString(CultureInfo.InvariantCulture));
                    maxHoldText = (delta ? "Δ " + Math.Round(maxHoldDelta, 2).ToString(CultureInfo.InvariantCulture) :
                                                Math.Round(maxHoldPower, 2).ToString(CultureInfo.InvariantCulture));

                    Rectangle rectmin = new Rectangle(drawPoint.X + 360, drawPoint.Y + 3, 45, valueHeight - 8);
                    using (GraphicsPath p = getRoundedRectangle(rectmin, 8)) grfx.FillPath(_minSpectrumPen.Brush, p);
                    grfx.DrawString(minHoldText, _markerTypeFont, _labelColorUnitDark,
                                        new Rectangle(drawPoint.X + 360, drawPoint.Y,
                                        45, valueHeight), _drawCenter);

                    // The max pill sits 60 px right of the min pill, which is the 60 px per box
                    // that widened offsetMax and drawWidth.
                    Rectangle rectmax = new Rectangle(drawPoint.X + 420, drawPoint.Y + 3, 45, valueHeight - 8);
                    using (GraphicsPath p = getRoundedRectangle(rectmax, 8)) grfx.FillPath(_maxSpectrumPen.Brush, p);
                    grfx.DrawString(maxHoldText, _markerTypeFont, _labelColorUnitDark,
                                        new Rectangle(drawPoint.X + 420, drawPoint.Y,
                                        45, valueHeight), _drawCenter);
                }
            }

            // The edit outline covers the 360 px of fixed fields plus 60 px per hold box, so the
            // pills fall inside it.
            if ((int)(_propertyInEdit) == (1 + markerIndex))
            {
                if (_blinkOn)
                {
                    int roundRadius = 8;
                    int tOffset = 0;
                    Rectangle r = new Rectangle(drawPoint.X, drawPoint.Y, 360 + drawWidth, valueHeight);
                    r.Inflate(tOffset, tOffset);

                    using (GraphicsPath p = getRoundedRectangle(r, roundRadius)) using (Pen pen = new Pen(_propertyInEditColors[_propertyInEditState], 2)) grfx.DrawPath(pen, p);
                }
            }

            grfx.SmoothingMode = SmoothingMode.None;

            // Only this method increments the row counter, once per drawn row.
            _markerLabelsDrawn++;
        }

        /// <summary>
        /// Draws a marker as a balloon whose tip touches drawOn, with the body above the point, or
        /// below it when reversed. A gradient arrow at the plot's left edge marks the same height.
        /// The body gets an outline while this marker is being edited, and the short name is drawn
        /// inside the circle.
        /// </summary>
        void drawMarker(Graphics grfx, PointF drawOn, int upper, int markerId, Rectangle _specRect, bool reversed)
        {
            // Connector geometry: the arrow head is 12 px long and 12 px tall, and the shaft is 2
            // px thick and reaches 80 px from the left edge.
            int connectorH = 2;
            int connectorV = 12;
            int connectorW = 80;

            string name = markerShortName(markerId);

            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            Color baseColor = _markerColors[markerId].Color;

            GraphicsPath ellipse = new GraphicsPath();

            // Moves the tip one pixel toward the body: up for a normal marker, down for a reversed
            // one.
            drawOn.Y = drawOn.Y + (reversed ? 1 : -1);

            if (!reversed)
            {
                // The outline runs along a bezier from the tip to the left of the body, around the
                // circle, and along a bezier back to the tip. The circle has radius _markerSize
                // and is centred 2*_markerSize above the tip.
                ellipse.AddBezier(drawOn, drawOn, new PointF(drawOn.X - _markerSize / 2 + 3, drawOn.Y - _markerSize + 2),
                    new PointF(drawOn.X - _markerSize / 2, drawOn.Y - _markerSize));

                // The arc starts at 130° and sweeps 280° clockwise (GDI+ angles, y down), so it
                // runs over the top and leaves a gap at the bottom between 50° and 130°. The
                // beziers close that gap to form the point.
                ellipse.AddArc((int)drawOn.X - (int)_markerSize, (int)drawOn.Y - (int)_markerSize * 3, (int)_markerSize * 2, (int)_markerSize * 2, 130, 280);

                ellipse.AddBezier(new PointF(drawOn.X + _markerSize / 2, drawOn.Y - _markerSize),
                    new PointF(drawOn.X + _markerSize / 2 - 3, drawOn.Y - _markerSize + 2), drawOn, drawOn);
            }
            else
            {
                ellipse.AddBezier(drawOn, drawOn, new PointF(drawOn.X - _markerSize / 2 + 3, drawOn.Y + _markerSize - 2),
                    new PointF(drawOn.X - _markerSize / 2, drawOn.Y + _markerSize));

                // The reversed version mirrors it: the circle is centred 2*_markerSize below the
                // tip, and the negative sweep goes around the bottom, leaving the gap at the top
                // facing the tip.
                ellipse.AddArc((int)drawOn.X - (int)_markerSize, (int)drawOn.Y + (int)_markerSize, (int)_markerSize * 2, (int)_markerSize * 2, -130, -280);

                ellipse.AddBezier(new PointF(drawOn.X + _markerSize / 2, drawOn.Y + _markerSize),
                    new PointF(drawOn.X + _markerSize / 2 - 3, drawOn.Y + _markerSize - 2), drawOn, drawOn);
            }

            ellipse.CloseAllFigures();

            grfx.FillPath(_markerColors[markerId], ellipse);

            //the marker's "arrow" for showing its horizontal alignment
            PointF[] connectorPoints = new PointF[]
			{
				new PointF(_specRect.X, drawOn.Y),
				new PointF(_specRect.X+connectorV, drawOn.Y-connectorV/2),
				new PointF(_specRect.X+connectorV, drawOn.Y-connectorH/2),
				new PointF(_specRect.X+connectorW, drawOn.Y-connectorH/2),
				new PointF(_specRect.X+connectorW, drawOn.Y+connectorH/2),
				new PointF(_specRect.X+connectorV, drawOn.Y+connectorH/2),
				new PointF(_specRect.X+connectorV, drawOn.Y+connectorV/2),
				new PointF(_specRect.X, drawOn.Y)
			};

            // The connector fades from the marker colour to transparent over 90 px, 10 px past the
            // end of the shaft.
            LinearGradientBrush lgb = new LinearGradientBrush(new Point(_specRect.X, (int)drawOn.Y),
                new Point(_specRect.X + connectorW + 10, (int)drawOn.Y), baseColor, System.Drawing.Color.Transparent);

            Blend blend = new Blend();
            // With these blend points the first 20% stays solid, the colour is 70% of the way to
            // transparent at 70%, and it is fully transparent at the end.
            blend.Factors = new float[] { 0, 0, 0.7f, 1 };
            blend.Positions = new float[] { 0, 0.2f, 0.7f, 1 };
            lgb.Blend = blend;

            grfx.FillPolygon(lgb, connectorPoints);
            lgb.Dispose();

            // The editing outline uses the marker colour lightened by 0.4, about 102 added to each
            // channel, so it stands out against the fill.
            if ((int)(_propertyInEdit) == (1 + markerId))
            {
                using (Pen pen = new Pen(lightenColor(baseColor, 0.4), _markerOutlineWidth)) grfx.DrawPath(pen, ellipse);
            }
            // The path is kept until after the outline so both fill and outline use the same
            // shape, then released here.
            ellipse.Dispose();

            int offset = 0;
            if (name != "C")
            {
                offset = 1;
            }

            if (!reversed)
            {
                // The label rectangle equals the arc's bounding square, so the name is centred in
                // the circle above the tip; the reversed case uses the square below it.
                grfx.DrawString(name, _markerLabelFont, _labelColorUnit,
                            new Rectangle((int)drawOn.X - (int)_markerSize + offset, 1 + (int)drawOn.Y - (int)_markerSize * 3,
                                    (int)_markerSize * 2, (int)_markerSize * 2), _drawCenter);
            }
            else
            {
                grfx.DrawString(name, _markerLabelFont, _labelColorUnit,
                            new Rectangle((int)drawOn.X - (int)_markerSize + offset, 1 + (int)drawOn.Y + (int)_markerSize,
                                    (int)_markerSize * 2, (int)_markerSize * 2), _drawCenter);
            }

            grfx.SmoothingMode = SmoothingMode.None;
        }

        /// <summary>
        /// Adds 255 * inAmount to each colour channel and caps the result at 255, keeping alpha.
        /// For example, (200,100,0) with 0.4 becomes (255,202,102). Only the upper bound is capped,
        /// so inAmount must not push any channel below 0.
        /// </summary>
        private static Color lightenColor(Color inColor, double inAmount)
        {
            return Color.FromArgb(inColor.A, (int)Math.Min(255, inColor.R + (255 * inAmount)),
                (int)Math.Min(255, inColor.G + (255 * inAmount)),
                (int)Math.Min(255, inColor.B + (255 * inAmount)));
        }

        #region Frequency Information indicator
        /// <summary>
        /// Draws a boxed frequency indicator either on top of (most common) or below (used usually to indicate marker reference frequency).
        /// Draws an indicator with a name portion indicating what the value is and a value portion indicating what the frequency is.
        /// Used to draw the start/end frequency, center/span frequency, and in delta and ref modes, the associated reference frequency.
        /// </summary>
        /// <param name="grfx">The GDI+ Graphics class to draw on</param>
        /// <param name="name">The name of the property to display</param>
        /// <param name="value">The value of the property to display</param>
        /// <param name="onLoc">Where to draw this indicator</param>
        /// <param name="align">How to align the indicator, e.g. centered horizontally on a point, or right-aligned</param>
        /// <param name="inEdit">Whether this frequency indicator is being edited or just displayed</param>
        /// <param name="nameOnTop">Whether the name goes on top of the value (usually a name is on top)</param>
        /// <param name="valueBg">The background color for the value (warning shows up as red here)</param>
        /// <param name="unit">The unit of the value</param>
        private void drawFrequencyInfo(Graphics grfx, string name, string value, PointF onLoc,
            ContentAlignment align, bool inEdit, bool nameOnTop, Brush valueBg, string unit)
        {
            // The box has two parts: the left 105 px holds the value on the valueBg colour, and
            // the rest holds the unit on the label background. The name sits above or below the
            // box.
            int nameWidth = 105;
            Size neededForValue = getStringSize(value, _saPropertyValueFont);
            Size neededForName = getStringSize(name, _saPropertyNameFont);
            Size neededForUnit = getStringSize(unit, _saPropertyUnitFont);

            // The default layout places the box's left edge at onLoc. A name on top pushes the box
            // down by the name's height; otherwise the name goes 2 px below the box.
            Rectangle valueRect = new Rectangle((int)onLoc.X, (int)onLoc.Y + (nameOnTop ? neededForName.Height : 0),
                    _freqInfoRectWidth, _freqInfoRectHeight);
            PointF namePt = new PointF(valueRect.X, nameOnTop ? onLoc.Y : valueRect.Y + _freqInfoRectHeight + 2);

            grfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Centred alignment centres both the box and the name on onLoc.X, and right alignment
            // ends both at onLoc.X. Any other ContentAlignment keeps the left-edge layout.
            if (align == ContentAlignment.MiddleCenter)
            {
                valueRect = new Rectangle((int)onLoc.X - _freqInfoRectWidth / 2, (int)onLoc.Y + (nameOnTop ? neededForName.Height : 0),
                    _freqInfoRectWidth, _freqInfoRectHeight);
                namePt = new PointF(valueRect.X + (valueRect.Width - neededForName.Width) / 2, nameOnTop ? onLoc.Y : valueRect.Y + _freqInfoRectHeight + 2);
            }
            else if (align == ContentAlignment.MiddleRight)
            {
                valueRect = new Rectangle((int)onLoc.X - _freqInfoRectWidth, (int)onLoc.Y + (nameOnTop ? neededForName.Height : 0),
                    _freqInfoRectWidth, _freqInfoRectHeight);
                namePt = new PointF(valueRect.X + valueRect.Width - neededForName.Width, nameOnTop ? onLoc.Y : valueRect.Y + _freqInfoRectHeight + 2);
            }

            // The unit is centred in the right section (box width minus 105 px) and vertically in
            // the box.
            PointF unitPt = new PointF(valueRect.X + nameWidth + (_freqInfoRectWidth - nameWidth - neededForUnit.Width) / 2,
                valueRect.Y + (_freqInfoRectHeight - neededForUnit.Height) / 2);

            const int radius = 8;

            // The flashing edit frame fills a rectangle covering the name and the box, grown by 3
            // px, in the edit colour. It then fills the same rectangle shrunk by 2 px with the
            // background, leaving a ring about 2 px wide.
            if (inEdit && _blinkOn)
            {
                const int outline = 3;

                // The rectangle starts at onLoc.Y and is as tall as name plus box, so it covers
                // both whether the name sits above or below.
                Rectangle r = new Rectangle(valueRect.X, (int)onLoc.Y, valueRect.Width, valueRect.Height + neededForName.Height);
                r.Inflate(outline, outline);

                using (GraphicsPath p = getRoundedRectangle(r, radius)) grfx.FillPath(_propertyInEditColors[_propertyInEditState], p);
                r.Inflate(-1 * outline + 1, (-1 * outline) + 1);
                using (GraphicsPath p = getRoundedRectangle(r, radius)) grfx.FillPath(_BGFillBrush, p);
            }

            GraphicsPath leftPath, rightPath;

            leftPath = new GraphicsPath();
            // The left section has rounded left corners and a square right edge at 105 px, so it
            // butts against the right section without a gap.
            leftPath.AddArc(valueRect.X, valueRect.Y, radius, radius, 180, 90);
            leftPath.AddLine(valueRect.X + radius, valueRect.Y, valueRect.X + nameWidth, valueRect.Y);
            leftPath.AddLine(valueRect.X + nameWidth, valueRect.Y, valueRect.X + nameWidth, valueRect.Y + valueRect.Height);
            leftPath.AddLine(valueRect.X + nameWidth, valueRect.Y + valueRect.Height, valueRect.X + radius, valueRect.Y + valueRect.Height);
            leftPath.AddArc(valueRect.X, valueRect.Y + valueRect.Height - radius, radius, radius, 90, 90);
            leftPath.CloseAllFigures();
            grfx.FillPath(valueBg, leftPath);
            leftPath.Dispose();

            // The right section mirrors it, with a square left edge at 105 px and rounded right
            // corners.
            rightPath = new GraphicsPath();
            rightPath.AddLine(valueRect.X + nameWidth, valueRect.Y, valueRect.X + valueRect.Width - radius, valueRect.Y);
            rightPath.AddArc(valueRect.X + valueRect.Width - radius, valueRect.Y, radius, radius, 270, 90);
            rightPath.AddLine(valueRect.X + valueRect.Width, valueRect.Y + radius, valueRect.X + valueRect.Width, valueRect.Y + valueRect.Height - radius);
            rightPath.AddArc(valueRect.X + valueRect.Width - radius, valueRect.Y + valueRect.Height - radius, radius, radius, 0, 90);
            rightPath.AddLine(valueRect.X + valueRect.Width - radius, valueRect.Y + valueRect.Height, valueRect.X + nameWidth, valueRect.Y + valueRect.Height);
            rightPath.CloseAllFigures();
            grfx.FillPath(_labelColorBG, rightPath);
            rightPath.Dispose();

            grfx.DrawString(name, _saPropertyNameFont, _labelColorUnitDark, namePt);
            grfx.DrawString(unit, _saPropertyUnitFont, _labelColorUnit, unitPt);
            // The value is drawn right-aligned inside the left 105 px section, so its digits end
            // just before the unit section.
            grfx.DrawString(value, _saPropertyValueFont, _labelColorUnit,
                new Rectangle(valueRect.X, valueRect.Y, nameWidth, valueRect.Height), _drawRight);
            grfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        }

        #endregion
        #region Helper methods
        /// <summary>
        /// Builds a closed rounded-rectangle path from four corner arcs going clockwise from
        /// top-left; GDI+ joins consecutive arcs with straight edges. Each arc's bounding square is
        /// radius wide, so the visible corner radius is half the argument (8 gives a 4 px curve).
        /// The caller owns the returned path and must dispose it, as every call here does with
        /// using.
        /// </summary>
        private GraphicsPath getRoundedRectangle(Rectangle r, int radius)
        {
            GraphicsPath ret = new GraphicsPath();
            ret.AddArc(r.X, r.Y, radius, radius, 180, 90);
            ret.AddArc(r.X + r.Width - radius, r.Y, radius, radius, 270, 90);
            ret.AddArc(r.X + r.Width - radius, r.Y + r.Height - radius, radius, radius, 0, 90);
            ret.AddArc(r.X, r.Y + r.Height - radius, radius, radius, 90, 90);
            ret.CloseAllFigures();
            return ret;
        }

        #endregion
        #endregion
    }
}
