/*
 * Handles user input for the spectrum display control: typed values, clicks on the frequency
 * labels and map button, and mouse drags over the plot. It also passes the resulting frequencies,
 * spans, marker positions and power-marker settings to SA and the markers. A left press in
 * SA_Display_MouseDown either selects a marker, or records _mouseDownPos, or starts a drag stored
 * in _trackingPos (single point) or _trackingPoly (band). SA_Display_MouseMove updates the drag
 * and cancels a pending label click. SA_Display_MouseUp either commits the drag or, if
 * _mouseDownPos survived, passes the release to frequencyClick. applyValueInEdit commits the typed
 * text for whichever SAProperty is in _propertyInEdit, the field that all of these methods share.
 */
namespace SpectrumAnalyzerControl
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Globalization;
    using System.Windows.Forms;


    public partial class SA_Display : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Commits the typed text in _valueInEdit to the setting named by _propertyInEdit. It runs
        /// only while an edit is started and _propertyInEditState is at most 2; otherwise, for Span
        /// only, it explains why a span would be rejected. It ends by reassigning PropertyInEdit in
        /// both paths.
        /// </summary>
        public void applyValueInEdit()
        {
            // All three must hold to commit: the text is not blank after trimming, an edit has
            // started, and the edit state is 0, 1 or 2. Any other combination falls to the else
            // branch, which changes no setting.
            if (_valueInEdit.Trim().Length != 0 && _editStart && _propertyInEditState <= 2)
            {
                // Parsing uses the invariant culture, so the decimal separator is always '.'.
                // float.Parse throws on text that is not a number, and nothing in this method
                // catches that.
                float num = float.Parse(_valueInEdit, CultureInfo.InvariantCulture);
                // Every setting change below happens while holding _buffer.WriteLock. This
                // serializes it with any other code that takes the same lock.
                lock (_buffer.WriteLock)
                {
                    switch (_propertyInEdit)
                    {
                        case SAProperty.M1:
                        case SAProperty.M2:
                        case SAProperty.M3:
                        case SAProperty.M4:
                        case SAProperty.M5:
                        case SAProperty.M6:
                        case SAProperty.M7:
                        case SAProperty.M8:
                        case SAProperty.M9:
                        case SAProperty.M10: {
                            // Marker properties M1..M10 index Markers by enum value minus one.
                            // This mirrors the (SAProperty)marker.Index cast in
                            // SA_Display_MouseDown.
                            SA_Marker marker = Markers[(int)_propertyInEdit - 1];
                            // Only frequency-type markers accept a typed value; for any other
                            // marker type the case does nothing.
                            if (marker.Type == Marker.FREQ)
                            {
                                // The typed number is multiplied by the numeric value of the
                                // current FrequencyUnit and truncated toward zero to get the
                                // integer frequency.
                                int val = (int)((int)SA.Unit * num);
                                // Divides by 1000, rounds to three decimals and scales back. For
                                // an already-integer value this keeps it at whole units, within
                                // float precision.
                                val = (int)(Math.Round(val / 1000f, 3) * 1000);

                                // For a delta marker other than M1 whose parent marker is active,
                                // the typed value is an offset from the parent. For example,
                                // parent at 100000000 and typed offset 500000 gives 100500000.
                                if (_propertyInEdit != SAProperty.M1 && marker.Delta && marker.Parent.Type != Marker.None)
                                {
                                    val += marker.Parent.LocationOnSpectrum.X;
                                }
                                // Clamps the marker into the displayed range. A value above
                                // EndFrequency becomes EndFrequency, and one below StartFrequency
                                // becomes StartFrequency.
                                if (val > SA.EndFrequency)
                                {
                                    val = (int)SA.EndFrequency;
                                }
                                else if (val < SA.StartFrequency)
                                {
                                    val = (int)SA.StartFrequency;
                                }
                                // Hands the clamped frequency to the marker together with the
                                // current buffer points and the frequency step cast to int.
                                marker.set(Marker.FREQ, val, _buffer.Points, (int)SA.FrequencyStep);
                            }
                        }
                        break;
                        case SAProperty.Center:
                            // Center is the unit multiplier times the typed number. setAxisUnits
                            // runs afterwards so the axis labels follow the new centre.
                            SA.CenterFrequency = (int)SA.Unit * num;
                            setAxisUnits();
                            break;
                        case SAProperty.PMBW:
                            // Power-marker bandwidth, converted the same way as frequencies but
                            // kept as float. The next line drops any fraction; for example, 2500.7
                            // becomes 2.5007, rounds to 2.501, then 2501.
                            float bw = (int)SA.Unit * num;
                            bw = (int)(Math.Round(bw / 1000f, 3) * 1000);
                            // Bandwidth is only applied in power-marker mode 0; in other modes the
                            // typed value is discarded.
                            if (_powerMarkerMode == 0)
                            {
                                // Accepted as typed when it is above 1000, below 17000000 and no
                                // wider than the span. Otherwise the branches below cap it at
                                // 17000000, floor it, or cap it at the span. For example, a span
                                // of 10000000 with 20000000 typed fails the first two tests and
                                // ends as 10000000.
                                if (bw <= SA.Span && bw < 17000000 && bw > 1000)
                                {
                                    _powerMarkerBw = (int)bw;
                                }
                                else if (bw > 17000000 && bw < SA.Span)
                                {
                                    _powerMarkerBw = 17000000;
                                }
                                else if (bw < 2000)
                                {
                                    // Sub3 and V2 families keep a bandwidth under 2000 as typed;
                                    // every other family is raised to 2000.
                                    if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString()) { _powerMarkerBw = (int)bw; } else { _powerMarkerBw = 2000; }
                                }
                                else if (bw > SA.Span)
                                {
                                    _powerMarkerBw = (int)(SA.Span);
                                }
                                // After the width changes, adjustPmMarkerCenter is called and
                                // _powerMarkerFreqChanged is flagged so later code can react to
                                // the new power-marker setting.
                                adjustPmMarkerCenter();
                                _powerMarkerFreqChanged = true;
                            }
                            break;
                        case SAProperty.PMFreq:
                            {
                                // Power-marker centre frequency, converted and rounded like the
                                // marker case above.
                                int nFreq = (int)((int)SA.Unit * num);
                                nFreq = (int)((Math.Round((nFreq / 1000f), 3)) * 1000);
                                // Keeps the centre at least 1000 inside both edges. For example,
                                // StartFrequency 100000000 and typed 99000000 gives 100001000.
                                if (nFreq > SA.EndFrequency - 1000f)
                                {
                                    nFreq = (int)SA.EndFrequency - 1000;
                                }
                                else if (nFreq < SA.StartFrequency + 1000f)
                                {
                                    nFreq = (int)SA.StartFrequency + 1000;
                                }
                                // The centre is stored in every mode, but adjustPmMarkerCenter is
                                // only called in mode 0.
                                _powerMarkerFreq = nFreq;
                                if (_powerMarkerMode == 0)
                                {
                                    adjustPmMarkerCenter();
                                }
                                break;
                            }
                        case SAProperty.Span:
                            // Span is set first; the automatic RBW and VBW choices below then read
                            // the span that SA now reports.
                            SA.Span = (int)SA.Unit * num;

                            // With automatic RBW, the resolution bandwidth is chosen from span
                            // thresholds that differ per family. Families are matched by comparing
                            // SA.Family with the enum names as strings.
                            if (SA.RbwAuto)
                            {
                                if (SA.Family == SpectrumFamily.Sub3.ToString())
                                {
                                    if (SA.Span >= 100000 && SA.CurrentDevice != SC_Device.SC_2_8)
                                    {
                                        SA.ResolutionBandwidth = 1000;
                                    }
                                    // For Sub3 the if/else chain assigns by span: at least 30000
                                    // gives 300, at least 10000 gives 100, at least 3000 gives 30,
                                    // otherwise 10. For example, a span of 12000 gives 100.
                                    if (SA.Span >= 30000F)
                                    {
                                        SA.ResolutionBandwidth = 300;
                                    }
                                    else if (SA.Span >= 10000F)
                                    {
                                        SA.ResolutionBandwidth = 100;
                                    }
                                    else if (SA.Span >= 3000F)
                                    {
                                        SA.ResolutionBandwidth = 30;
                                    }
                                    else
                                    {
                                        SA.ResolutionBandwidth = 10;
                                    }
                                }
                                else if (SA.Family == SpectrumFamily.V2.ToString())
                                {
                                    // For V2: a span of at least 100000 gives 1000, at least 30000
                                    // gives 300, otherwise 100.
                                    if (SA.Span >= 100000F)
                                    {
                                        SA.ResolutionBandwidth = 1000;
                                    }
                                    else if (SA.Span >= 30000F)
                                    {
                                        SA.ResolutionBandwidth = 300;
                                    }
                                    else
                                    {
                                        SA.ResolutionBandwidth = 100;
                                    }
                                }
                            }
                            // Automatic VBW reads the RBW just set above, so this block must stay
                            // after the RBW block.
                            if (SA.VbwAuto)
                            {
                                // Sub3 VBW is one tenth of the RBW for 300, 100 and 30, giving 30,
                                // 10 and 3; any other RBW gives 1.
                                if (SA.Family == SpectrumFamily.Sub3.ToString())
                                {
                                    if (SA.ResolutionBandwidth == 300)
                                    {
                                        SA.VideoBandwidth = 30;
                                    }
                                    else if (SA.ResolutionBandwidth == 100)
                                    {
                                        SA.VideoBandwidth = 10;
                                    }
                                    else if (SA.ResolutionBandwidth == 30)
                                    {
                                        SA.VideoBandwidth = 3;
                                    }
                                    else
                                    {
                                        SA.VideoBandwidth = 1;
                                    }
                                }
                                else if (SA.Family == SpectrumFamily.V2.ToString())
                                {
                                    // V2 VBW on this typed path: RBW 1000 gives 10, 300 gives 3,
                                    // anything else gives 1.
                                    if (SA.ResolutionBandwidth == 1000)
                                    {
                                        SA.VideoBandwidth = 10;
                                    }
                                    else if (SA.ResolutionBandwidth == 300)
                                    {
                                        SA.VideoBandwidth = 3;
                                    }
                                    else
                                    {
                                        SA.VideoBandwidth = 1;
                                    }
                                }
                            }
                            break;
                        case SAProperty.Start:
                            // Start and Stop use the same unit multiplication as Center. Unlike
                            // Center, no setAxisUnits call follows here.
                            SA.StartFrequency = (int)SA.Unit * num;
                            break;
                        case SAProperty.Stop:
                            SA.EndFrequency = (int)SA.Unit * num;
                            break;
                        case SAProperty.RefOffset:
                            // These integer settings truncate the typed value toward zero; for
                            // example, -10.7 becomes -10.
                            SA.RefOffset = (int)num;
                            break;
                        case SAProperty.MaxLevel:
                            SA.MaximumLevel = (int)num;
                            break;
                        case SAProperty.MinLevel:
                            SA.MinimumLevel = (int)num;
                            break;
                        case SAProperty.RefLineFreq:
                            // Reference-line edits need an existing RefLine. This one moves only
                            // its frequency and keeps its current level as the second setMask
                            // argument.
                            if (SA.RefLine != null)
                            {
                                SA.setMask((int)((int)SA.Unit * num), SA.RefLine.LocationOnSpectrum.Y);
                            }
                            break;
                        case SAProperty.RefLineLevel:
                            if (SA.RefLine != null)
                            {
                                // Moves only the level of the reference line, keeping its current
                                // frequency; the level is not unit-scaled.
                                SA.setMask(SA.RefLine.LocationOnSpectrum.X, (int)num);
                            }
                            break;
                        case SAProperty.Attenuation:
                            SA.Attenuation = (int)num;
                            break;
                        case SAProperty.Gain:
                            SA.Gain = (int)num;
                            break;
                    }
                }
            }
            else
            {
                // Reached when the text is blank, no edit has started, or the edit state is above
                // 2. Nothing is committed here; a Span value only produces an explanatory message.
                float spanValue;
                // This parse tolerates thousands separators and never throws; text that cannot be
                // parsed simply skips the messages.
                if (_propertyInEdit == SAProperty.Span && float.TryParse(_valueInEdit, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out spanValue))
                {
                    // In GHz the span is scaled by the unit's numeric value, while unitFactor
                    // below scales the MHz thresholds by 1000 instead. For any other unit both
                    // factors are 1.
                    spanValue *= (SA.Unit == FrequencyUnit.GHz ? (int)SA.Unit : 1f);
                    int unitFactor = SA.Unit == FrequencyUnit.GHz ? 1000 : 1;
                    // Two device types share the 5 / 15 thresholds used below and are grouped as
                    // isBand24.
                    bool isBand24 = SA.CurrentDevice == SC_Device.SC_24_40_V2 || SA.CurrentDevice == SC_Device.SC_24_43_V2;
                    // Any minus sign anywhere in the text is treated as a negative span, before
                    // any RBW check.
                    if (_valueInEdit.Trim().Contains("-"))
                    {
                        // TemporaryMessage takes an object array holding the text and the number
                        // 2000. Only the first matching condition in this chain sets a message.
                        SA.TemporaryMessage = new object[] { "Span should not be negative", 2000 };
                    }
                    else if (SA.ResolutionBandwidth == 10 && spanValue < 0.5 * unitFactor)
                    {
                        SA.TemporaryMessage = new object[] { "Minimal span BW is 0.5 MHz", 2000 };
                    }
                    else if (SA.ResolutionBandwidth == 30)
                    {
                        // RBW 30: two devices need at least 1.5, and SC_0_3_3 needs at least 0.5.
                        // SC_0_3_3 spans from 0.5 up to MinimumSpan are told to lower RBW to 10
                        // first.
                        if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < 1.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 1.5 MHz", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_01_3_V2 && spanValue < 1.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 1.5 MHz", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < 0.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 0.5 MHz", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < SA.MinimumSpan && spanValue >= 0.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 10 kHz first ", 2000 };
                        }
                    }
                    else if (SA.ResolutionBandwidth == 100)
                    {
                        // RBW 100 checks run in order, so the smallest limit per device is tested
                        // first. For example, SC_2_8_V2 with a span of 3 (unitFactor 1) passes the
                        // 1.5 check but fails 5, and is told to use RBW 30 or lower.
                        if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < 1.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 1.5 MHz", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 30 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < SA.MinimumSpan && spanValue >= 1.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 30 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < SA.MinimumSpan && spanValue >= 0.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 10 kHz first ", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < 0.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 0.5 MHz", 2000 };
                        }
                        else if (isBand24 && spanValue < 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 5 MHz", 2000 };
                        }
                    }
                    else if (SA.ResolutionBandwidth == 300)
                    {
                        // RBW 300 mirrors the RBW 100 ladder with an extra step that points to RBW
                        // 100 once the span is at least 5 but under MinimumSpan.
                        if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < 1.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 1.5 MHz", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 30 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < SA.MinimumSpan && spanValue > 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 100 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < SA.MinimumSpan && spanValue >= 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 100 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < SA.MinimumSpan && spanValue >= 1.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 30 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < SA.MinimumSpan && spanValue >= 0.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 10 kHz first ", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_0_3_3 && spanValue < 0.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 0.5 MHz", 2000 };
                        }
                        else if (isBand24 && spanValue < SA.MinimumSpan && spanValue >= 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 100 kHz or lower first", 2000 };
                        }
                        else if (isBand24 && spanValue < 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 5 MHz", 2000 };
                        }
                    }
                    else if (SA.ResolutionBandwidth == 1000)
                    {
                        // RBW 1000: for SC_2_8_V2, spans under MinimumSpan are directed to 300,
                        // 100 or 30 depending on whether they reach 15, 5 or 1.5. The isBand24
                        // devices use 5 and 15.
                        if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < SA.MinimumSpan && spanValue >= 15 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 300 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < SA.MinimumSpan && spanValue >= 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 100 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < SA.MinimumSpan && spanValue >= 1.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 30 kHz or lower first", 2000 };
                        }
                        else if (SA.CurrentDevice == SC_Device.SC_2_8_V2 && spanValue < 1.5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 1.5 MHz", 2000 };
                        }
                        else if (isBand24 && spanValue < 5 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Minimal span BW is 5 MHz", 2000 };
                        }
                        else if (isBand24 && spanValue < 15 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 100 kHz or lower first", 2000 };
                        }
                        else if (isBand24 && spanValue < SA.MinimumSpan && spanValue >= 15 * unitFactor)
                        {
                            SA.TemporaryMessage = new object[] { "Please set RBW to 300 kHz or lower first", 2000 };
                        }
                    }
                }
                // The rejected path reassigns PropertyInEdit to its own value, running its setter
                // again, and returns without resetting _propertyInEditState.
                PropertyInEdit = _propertyInEdit;
                return;
            }
            PropertyInEdit = _propertyInEdit;
            // The edit state is cleared only after a committed value, so the next edit starts
            // again from state 0.
            _propertyInEditState = 0;
        }

        /// <summary>
        /// Turns a left click on a frequency label or on the map button into an action. It runs
        /// from SA_Display_MouseUp only while _mouseDownPos is still set, and both the press and
        /// the release must fall inside the same rectangle.
        /// </summary>
        private void frequencyClick(Point mouseUpPos)
        {
            Rectangle specArea = _buffer.SpectrumArea;

            // Four label areas share one size: bottom-left, bottom-centre and bottom-right, 12 px
            // below the plot, and top-centre, 57 px above it. The extra 15 px of height enlarges
            // each hit area.
            Rectangle[] boundsChange = { new Rectangle(specArea.X, specArea.Y + specArea.Height + 12, _freqInfoRectWidth, _freqInfoRectHeight + 15),
                                        new Rectangle(specArea.X + specArea.Width / 2 - _freqInfoRectWidth / 2, specArea.Y + specArea.Height + 12, _freqInfoRectWidth, _freqInfoRectHeight + 15),
                                        new Rectangle(specArea.X + specArea.Width - _freqInfoRectWidth, specArea.Y + specArea.Height + 12, _freqInfoRectWidth, _freqInfoRectHeight + 15),
                                        new Rectangle(specArea.X + specArea.Width / 2 - _freqInfoRectWidth / 2, specArea.Y - 57, _freqInfoRectWidth, _freqInfoRectHeight + 15)
                                    };
            // Matches boundsChange by position: bottom-left selects Start, bottom-centre Center,
            // bottom-right Stop, and top-centre Span.
            SAProperty[] propsToChange = { SAProperty.Start, SAProperty.Center, SAProperty.Stop, SAProperty.Span };
            for (int i = 0; i < boundsChange.Length; i++)
            {
                // Requiring both points inside one rectangle means a press that starts on one
                // label and ends on another selects nothing.
                if (boundsChange[i].Contains(_mouseDownPos) && boundsChange[i].Contains(mouseUpPos))
                {
                    PropertyInEdit = propsToChange[i];
                    // After selecting the property, FREQ_CLICK_EVENT is raised through
                    // NotifyPropertyChanged for listeners; the first matching label ends the
                    // method.
                    NotifyPropertyChanged(FREQ_CLICK_EVENT);
                    return;
                }
            }
            // The map button exists only in imported mode with an active import whose latitude and
            // longitude are both numbers, not NaN.
            if (SA.ImportedMode && SA.ActiveImport != null && !double.IsNaN(SA.ActiveImport.Longitude) && !double.IsNaN(SA.ActiveImport.Latitude))
            {
                // The button sits 80 px right of the plot's centre, shifted right by half of the
                // remaining gap. For X 0, width 1000 and an info width of 200: 580, plus (1000 -
                // 580 - 70 - 200) / 2 = 75, gives 655.
                int centerX = specArea.X + specArea.Width / 2 + 80;
                centerX += ((specArea.X + specArea.Width) - centerX - 70 - _freqInfoRectWidth) / 2;
                Rectangle rectMap = new Rectangle(centerX, specArea.Y - 42, 65, 29);
                if (rectMap.Contains(_mouseDownPos) && rectMap.Contains(mouseUpPos))
                {
                    try
                    {
                        // Opens a maps web page for the coordinates through the shell. Invariant
                        // culture keeps '.' as the decimal separator, and any failure to start it
                        // is ignored.
                        Process.Start("http://maps.google.com/maps?q=" + SA.ActiveImport.Latitude.ToString(CultureInfo.InvariantCulture) + "," + SA.ActiveImport.Longitude.ToString(CultureInfo.InvariantCulture));
                    }
                    catch { }
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the mouse point as a PointF, optionally clamped into specRect. The clamp
        /// includes the right and bottom edges (X + Width, Y + Height); for example, X 50, width
        /// 400 and mouse X 500 gives 450.
        /// </summary>
        private PointF getTrackingPositionFromMouse(int mouseX, int mouseY, bool limitToGraphArea, Rectangle specRect)
        {
            PointF position = new PointF(mouseX, mouseY);
            // Without the clamp the point is returned unchanged, which lets the overlay hover code
            // test the bounds itself.
            if (limitToGraphArea)
            {
                if (position.X < specRect.X)
                {
                    position.X = specRect.X;
                }
                else if (position.X > (specRect.X + specRect.Width))
                {
                    position.X = specRect.X + specRect.Width;
                }
                if (position.Y < specRect.Y)
                {
                    position.Y = specRect.Y;
                }
                else if (position.Y > (specRect.Y + specRect.Height))
                {
                    position.Y = specRect.Y + specRect.Height;
                }
            }
            return position;
        }

        /// <summary>
        /// Starts a left-button interaction: a hit on a visible marker selects it; otherwise, if a
        /// property is being edited and the press is inside the plot, a drag starts. Nothing
        /// happens until SA reports a detected device.
        /// </summary>
        private void SA_Display_MouseDown(object sender, MouseEventArgs e)
        {
            if (!SA.IsDetected)
            {
                return;
            }
            if (e.Button == MouseButtons.Left)
            {
                // Recorded for frequencyClick. Later steps clear it whenever the press belongs to
                // a marker or a drag, so the release is not taken as a label click.
                _mouseDownPos = new Point(e.X, e.Y);
                foreach (SA_Marker marker in Markers)
                {
                    // Skips inactive markers and markers whose frequency lies outside the
                    // displayed range, since those are not drawn where they could be clicked.
                    if (marker.Type == Marker.None || marker.LocationOnSpectrum.X < SA.StartFrequency || marker.LocationOnSpectrum.X > SA.EndFrequency)
                    {
                        continue;
                    }
                    Point p = specPointToScreen(marker.LocationOnSpectrum, _buffer.SpectrumArea);
                    // A marker at or above MaxMarkerLevel has its hit box below the point instead
                    // of above, following how the marker is placed near the top.
                    bool reversed = marker.LocationOnSpectrum.Y >= _buffer.MaxMarkerLevel;
                    // The hit box is 2 × _markerSize wide and 3 × _markerSize tall. For a size of
                    // 5 at point (200, 100), that is x 195–205 and y 85–100, or y 100–115 when
                    // reversed.
                    Rectangle markerRec = new Rectangle(p.X - (int)_markerSize, p.Y - ((reversed) ? (0) : ((int)_markerSize * 3)), (int)_markerSize * 2, (int)_markerSize * 3);
                    if (!markerRec.Contains(_mouseDownPos))
                    {
                        continue;
                    }
                    // A marker's Index converts directly to its Mx property; applyValueInEdit goes
                    // back by subtracting one.
                    PropertyInEdit = (SAProperty)marker.Index;
                    // Clearing the press position keeps the following mouse-up from being treated
                    // as a label click, then MARKER_CLICK_EVENT is raised.
                    _mouseDownPos = Point.Empty;
                    NotifyPropertyChanged(MARKER_CLICK_EVENT);
                    return;
                }
            }
            // Runs when no marker was hit: a left press with a property selected starts tracking
            // for that property.
            if (e.Button == MouseButtons.Left && _propertyInEdit != SAProperty.None)
            {
                Rectangle specArea = _buffer.SpectrumArea;
                // A press inside the plot is a drag, not a label click, so the recorded press
                // position is dropped.
                if (specArea.Contains(new Point(e.X, e.Y)))
                {
                    _mouseDownPos = Point.Empty;
                    switch (_propertyInEdit)
                    {
                        case SAProperty.M1:
                        case SAProperty.M2:
                        case SAProperty.M3:
                        case SAProperty.M4:
                        case SAProperty.M5:
                        case SAProperty.M6:
                        case SAProperty.M7:
                        case SAProperty.M8:
                        case SAProperty.M9:
                        case SAProperty.M10:
                            // Non-frequency markers cannot be dragged; they leave the tracking
                            // state as it was.
                            if (Markers[(int)_propertyInEdit - 1].Type != Marker.FREQ)
                            {
                                break;
                            }
                            _trackingPos = getTrackingPositionFromMouse(e.X, e.Y, true, specArea);
                            _trackingPoly = new PointF[0];
                            break;
                        case SAProperty.Center:
                        case SAProperty.Start:
                        case SAProperty.Stop:
                        case SAProperty.PMFreq:
                        case SAProperty.RefLineFreq:
                            // Single-frequency properties track one clamped point in _trackingPos
                            // and use an empty polygon.
                            _trackingPos = getTrackingPositionFromMouse(e.X, e.Y, true, specArea);
                            _trackingPoly = new PointF[0];
                            break;
                        case SAProperty.Span:
                        case SAProperty.PMBW:
                            // Span and power-marker width track a band instead: _trackingPos is
                            // set empty and _trackingPoly becomes four points at the press X,
                            // ordered bottom, top, top, bottom. Points 0 and 1 stay as the anchor
                            // edge, and points 2 and 3 follow the mouse.
                            _trackingPos = new PointF();
                            PointF trackedMousePos = getTrackingPositionFromMouse(e.X, e.Y, true, specArea);
                            _trackingPoly = (new PointF[] { new PointF(trackedMousePos.X, specArea.Y + specArea.Height),
                            new PointF(trackedMousePos.X, specArea.Y),
                            new PointF(trackedMousePos.X, specArea.Y),
                            new PointF(trackedMousePos.X, specArea.Y + specArea.Height)
                        });
                            break;
                        default:
                            _trackingPos = Point.Empty;
                            _trackingPoly = new PointF[0];
                            break;
                    }
                }
                else
                {
                    // A press outside the plot ends any tracking. Empty _trackingPos together with
                    // a zero-length _trackingPoly means nothing is being dragged.
                    _trackingPos = Point.Empty;
                    _trackingPoly = new PointF[0];
                }
            }
        }

        /// <summary>
        /// On left release, commits the tracked drag to the property in edit, or hands a pending
        /// press to frequencyClick. It then always clears the tracking state.
        /// </summary>
        private void SA_Display_MouseUp(object sender, MouseEventArgs e)
        {
            if (!SA.IsDetected)
            {
                return;
            }
            if (e.Button == MouseButtons.Left)
            {
                Rectangle specArea = _buffer.SpectrumArea;
                // Releasing outside the control cancels the drag, so the commit block below is
                // skipped.
                if (!ClientRectangle.Contains(new Point(e.X, e.Y)))
                {
                    _trackingPos = Point.Empty;
                    _trackingPoly = new PointF[0];
                }
                else if (!_mouseDownPos.IsEmpty)
                {
                    // _mouseDownPos is still set only if the press missed every marker, was
                    // outside the plot and did not move into the plot or out of the control.
                    frequencyClick(new Point(e.X, e.Y));
                }
                // Commits only when something is tracked. Screen positions go through
                // pointFromScreen to a spectrum frequency and are then snapped with roundToSAStep.
                if (!(_trackingPos.IsEmpty && _trackingPoly.Length == 0))
                {
                    switch (_propertyInEdit)
                    {
                        case SAProperty.M1:
                        case SAProperty.M2:
                        case SAProperty.M3:
                        case SAProperty.M4:
                        case SAProperty.M5:
                        case SAProperty.M6:
                        case SAProperty.M7:
                        case SAProperty.M8:
                        case SAProperty.M9:
                        case SAProperty.M10:
                            if (Markers[(int)_propertyInEdit - 1].Type != Marker.FREQ)
                            {
                                break;
                            }
                            Markers[(int)_propertyInEdit - 1].set(Marker.FREQ, roundToSAStep(pointFromScreen(_trackingPos, specArea).X), _buffer.Points, (int)SA.FrequencyStep);
                            // Marking the buffer not ready after moving a marker lets the code
                            // that reads _buffer.IsReady prepare it again.
                            _buffer.IsReady = false;
                            break;
                        case SAProperty.Stop:
                            // Start, Stop and Center each take the snapped frequency under the
                            // tracked point, then refresh the axis units.
                            SA.EndFrequency = roundToSAStep(pointFromScreen(_trackingPos, specArea).X);
                            setAxisUnits();
                            break;
                        case SAProperty.Start:
                            SA.StartFrequency = roundToSAStep(pointFromScreen(_trackingPos, specArea).X);
                            setAxisUnits();
                            break;
                        case SAProperty.Center:
                            SA.CenterFrequency = roundToSAStep(pointFromScreen(_trackingPos, specArea).X);
                            setAxisUnits();
                            break;
                        case SAProperty.PMBW:
                            {
                                // Band edges come from point 0, the press, and point 2, the
                                // current mouse position; the drag can go either way.
                                int firstX = roundToSAStep(pointFromScreen(_trackingPoly[0], specArea).X);
                                int secondX = roundToSAStep(pointFromScreen(_trackingPoly[2], specArea).X);
                                // The centre is the lower edge plus half the width. For example,
                                // edges 100000000 and 98000000 give a centre of 99000000 and a
                                // width of 2000000; widths over 17000000 are capped at 17000000.
                                if (Math.Abs(secondX - firstX) > 17000000)
                                {
                                    _powerMarkerFreq = Math.Abs(secondX - firstX) / 2 + (firstX > secondX ? secondX : firstX);
                                    _powerMarkerBw = 17000000;
                                }
                                else if (Math.Abs(secondX - firstX) < 2000)
                                {
                                    _powerMarkerFreq = Math.Abs(secondX - firstX) / 2 + (firstX > secondX ? secondX : firstX);
                                    // As with typed input, Sub3 and V2 keep a width under 2000 and
                                    // other families are raised to 2000.
                                    if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString()) { _powerMarkerBw = Math.Abs(secondX - firstX); } else { _powerMarkerBw = 2000; }
                                }
                                else
                                {
                                    _powerMarkerFreq = Math.Abs(secondX - firstX) / 2 + (firstX > secondX ? secondX : firstX);
                                    _powerMarkerBw = Math.Abs(secondX - firstX);
                                }
                                _powerMarkerFreqChanged = true;
                                break;
                            }
                        case SAProperty.PMFreq:
                            {
                                // The dragged power-marker centre uses the same 1000 margin from
                                // both edges as the typed path.
                                _powerMarkerFreq = roundToSAStep(pointFromScreen(_trackingPos, specArea).X);

                                if (_powerMarkerFreq < SA.StartFrequency + 1000)
                                {
                                    _powerMarkerFreq = (int)SA.StartFrequency + 1000;
                                }
                                else if (_powerMarkerFreq > SA.EndFrequency - 1000)
                                {
                                    _powerMarkerFreq = (int)SA.EndFrequency - 1000;
                                }

                                // Recentering happens only in mode 0, while the change flag is set
                                // in every mode.
                                if (_powerMarkerMode == 0)
                                {
                                    adjustPmMarkerCenter();
                                }
                                _powerMarkerFreqChanged = true;
                                break;
                            }
                        case SAProperty.RefLineFreq:
                            if (SA.RefLine == null)
                            {
                                break;
                            }
                            // Dragging the reference line changes only its frequency; its level is
                            // kept.
                            SA.setMask(roundToSAStep(pointFromScreen(_trackingPos, specArea).X), SA.RefLine.LocationOnSpectrum.Y);
                            break;
                        case SAProperty.Span:
                            // A Span drag needs the band polygon; if it was never created, nothing
                            // is changed.
                            if (_trackingPoly.Length != 0)
                            {

                                int x1 = roundToSAStep(pointFromScreen(_trackingPoly[0], specArea).X);
                                int x2 = roundToSAStep(pointFromScreen(_trackingPoly[2], specArea).X);
                                // A band narrower than MinimumSpan is widened evenly about its
                                // midpoint. For example, 100000 to 100400 with a MinimumSpan of
                                // 1000 gives a midpoint of 100200 and edges 99700 to 100700.
                                if (Math.Abs(x2 - x1) < SA.MinimumSpan)
                                {
                                    int avg = (x2 + x1) / 2;
                                    x1 = avg - (int)(SA.MinimumSpan / 2f);
                                    x2 = avg + (int)(SA.MinimumSpan / 2f);
                                }
                                // The lower edge is always passed first, so a right-to-left drag
                                // gives the same range as a left-to-right one.
                                if (x1 > x2)
                                {
                                    SA.setStartToEndAndAdjust(x2, x1);
                                }
                                else
                                {
                                    SA.setStartToEndAndAdjust(x1, x2);
                                }
                                if (SA.RbwAuto)
                                {
                                    // Drag-path Sub3 RBW thresholds match the typed path: 30000
                                    // gives 300, 10000 gives 100, 3000 gives 30, otherwise 10.
                                    if (SA.Family == SpectrumFamily.Sub3.ToString())
                                    {
                                        if (SA.Span >= 30000F)
                                        {
                                            SA.ResolutionBandwidth = 300;
                                        }
                                        else if (SA.Span >= 10000F)
                                        {
                                            SA.ResolutionBandwidth = 100;
                                        }
                                        else if (SA.Span >= 3000F)
                                        {
                                            SA.ResolutionBandwidth = 30;
                                        }
                                        else
                                        {
                                            SA.ResolutionBandwidth = 10;
                                        }
                                    }
                                    else if (SA.Family == SpectrumFamily.V2.ToString())
                                    {
                                        // Drag-path V2 RBW: at least 100000 gives 1000, at least
                                        // 30000 gives 300, at least 15 gives 100, at least 5 gives
                                        // 30. A span below 5 leaves RBW unchanged.
                                        if (SA.Span >= 100000F)
                                        {
                                            SA.ResolutionBandwidth = 1000;
                                        }
                                        else if (SA.Span >= 30000F)
                                        {
                                            SA.ResolutionBandwidth = 300;
                                        }
                                        else if (SA.Span >= 15F)
                                        {
                                            SA.ResolutionBandwidth = 100;
                                        }
                                        else if (SA.Span >= 5F)
                                        {
                                            SA.ResolutionBandwidth = 30;
                                        }
                                    }
                                }
                                // Automatic VBW follows the RBW chosen just above, so it must run
                                // after it.
                                if (SA.VbwAuto)
                                {
                                    if (SA.Family == SpectrumFamily.Sub3.ToString())
                                    {
                                        if (SA.ResolutionBandwidth == 300)
                                        {
                                            SA.VideoBandwidth = 30;
                                        }
                                        else if (SA.ResolutionBandwidth == 100)
                                        {
                                            SA.VideoBandwidth = 10;
                                        }
                                        else if (SA.ResolutionBandwidth == 30)
                                        {
                                            SA.VideoBandwidth = 3;
                                        }
                                        else
                                        {
                                            SA.VideoBandwidth = 1;
                                        }
                                    }
                                    else if (SA.Family == SpectrumFamily.V2.ToString())
                                    {
                                        // Drag-path V2 VBW: RBW 1000 gives 100, 300 gives 30,
                                        // anything else gives 10.
                                        if (SA.ResolutionBandwidth == 1000)
                                        {
                                            SA.VideoBandwidth = 100;
                                        }
                                        else if (SA.ResolutionBandwidth == 300)
                                        {
                                            SA.VideoBandwidth = 30;
                                        }
                                        else
                                        {
                                            SA.VideoBandwidth = 10;
                                        }
                                    }
                                }
                                // Axis units are refreshed once, after start, end, RBW and VBW
                                // have all changed.
                                setAxisUnits();
                            }
                            break;
                    }
                }
                // Tracking is cleared on every left release, committed or not, and PropertyInEdit
                // is reassigned to run its setter.
                _trackingPos = Point.Empty;
                _trackingPoly = new PointF[0];
                PropertyInEdit = _propertyInEdit;
            }
        }

        /// <summary>
        /// Updates a drag while the left button is held, and cancels a pending label click once the
        /// pointer enters the plot or leaves the control. With no drag it records the hover point
        /// for the overlay.
        /// </summary>
        private void SA_Display_MouseMove(object sender, MouseEventArgs e)
        {
            if (!SA.IsDetected)
            {
                return;
            }
            // A press that began outside the plot stops counting as a label click once the pointer
            // enters the plot or leaves the control.
            if (!_mouseDownPos.IsEmpty)
            {
                if (_buffer.SpectrumArea.Contains(new Point(e.X, e.Y)) || !ClientRectangle.Contains(new Point(e.X, e.Y)))
                {
                    _mouseDownPos = Point.Empty;
                }
            }
            if (e.Button == MouseButtons.Left && _propertyInEdit != SAProperty.None)
            {
                Rectangle specArea = _buffer.SpectrumArea;
                // Leaving the control during a drag abandons it, so the following mouse-up commits
                // nothing.
                if (!ClientRectangle.Contains(new Point(e.X, e.Y)))
                {
                    _mouseDownPos = Point.Empty;
                    _trackingPos = Point.Empty;
                    _trackingPoly = new PointF[0];
                }
                // Only an already started drag is updated; moving with the button held does not
                // start one.
                if (!(_trackingPos.IsEmpty && _trackingPoly.Length == 0))
                {
                    switch (_propertyInEdit)
                    {
                        case SAProperty.M1:
                        case SAProperty.M2:
                        case SAProperty.M3:
                        case SAProperty.M4:
                        case SAProperty.M5:
                        case SAProperty.M6:
                        case SAProperty.M7:
                        case SAProperty.M8:
                        case SAProperty.M9:
                        case SAProperty.M10:
                            if (Markers[(int)_propertyInEdit - 1].Type != Marker.FREQ)
                            {
                                break;
                            }
                            // Point-type drags follow the mouse, clamped to the plot.
                            _trackingPos = getTrackingPositionFromMouse(e.X, e.Y, true, specArea);
                            _trackingPoly = new PointF[0];
                            break;
                        case SAProperty.Center:
                        case SAProperty.Start:
                        case SAProperty.Stop:
                        case SAProperty.PMFreq:
                        case SAProperty.RefLineFreq:
                            _trackingPos = getTrackingPositionFromMouse(e.X, e.Y, true, specArea);
                            _trackingPoly = new PointF[0];
                            break;
                        case SAProperty.Span:
                        case SAProperty.PMBW:
                            // For band drags only the moving edge, points 2 and 3, follows the
                            // mouse. Points 0 and 1 keep the press X, so the band stretches from
                            // where the drag began.
                            _trackingPos = Point.Empty;
                            // A band drag with no polygon was never started here, so the move is
                            // ignored.
                            if (_trackingPoly.Length == 0)
                            {
                                break;
                            }
                            PointF trackedMousePos = getTrackingPositionFromMouse(e.X, e.Y, true, specArea);
                            _trackingPoly[2] = new PointF(trackedMousePos.X, specArea.Y);
                            _trackingPoly[3] = new PointF(trackedMousePos.X, specArea.Y + specArea.Height);
                            break;
                        default:
                            _trackingPos = Point.Empty;
                            _trackingPoly = new PointF[0];
                            break;
                    }
                }
            }
            else
            {
                // Without a left-button drag on an edited property, any tracking is cleared.
                _trackingPos = Point.Empty;
                _trackingPoly = new PointF[0];

                // Hover position is kept only when an overlay has curves. Outside the plot it is
                // set to PointF.Empty.
                if (SA.Overlay != null && SA.Overlay.CurveCount > 0)
                {
                    Rectangle rec = _buffer.SpectrumArea;
                    PointF pos = getTrackingPositionFromMouse(e.X, e.Y, false, rec);
                    // The unclamped point is rounded and tested against the plot with the right
                    // and bottom edges included; any point outside gives an empty hover position.
                    if (Math.Round(pos.X, 0) > rec.X + rec.Width || Math.Round(pos.X, 0) < rec.X || Math.Round(pos.Y, 0) < rec.Y || Math.Round(pos.Y, 0) > rec.Y + rec.Height)
                    {
                        _mousePosition = PointF.Empty;
                    }
                    else
                    {
                        _mousePosition = pos;
                    }
                }
            }
        }

        /// <summary>
        /// Leaving the control drops the pending click and any drag, so a later mouse-up commits
        /// nothing and triggers no label click.
        /// </summary>
        private void SA_Display_MouseLeave(object sender, EventArgs e)
        {
            _mouseDownPos = Point.Empty;
            _trackingPos = Point.Empty;
            _trackingPoly = new PointF[0];
        }
    }
}
