/*
 * Draws the spectrum analyzer's screen content: the trace, overlay, reference mask, markers,
 * status texts, tracking cursors and warning boxes. Each draw method takes the target Graphics and
 * the spectrum rectangle from getSpectrumRectangle, and reads shared state from SA, _buffer,
 * Markers and the property-edit fields. Most text methods switch SmoothingMode to AntiAlias and
 * restore None before returning, so later drawing on the same Graphics starts unsmoothed.
 * updateOverlay rebuilds the overlay bitmap on a background thread only when a display parameter
 * has changed. procUpdateOverlay runs on that thread and records the parameters the bitmap was
 * built for.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;

using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace SpectrumAnalyzerControl
{
    public partial class SA_Display : UserControl, INotifyPropertyChanged
    {

    
    
        /// <summary>
        /// Update overlay
        /// </summary>
        /// <param name="arg"></param>
        private void procUpdateOverlay(object arg)
        {
            try
            {
                // arg is the object array packed by updateOverlay as {width, height, specRect};
                // the index order here must match that packing, or the casts throw.
                _overlay = new Bitmap((int)((object[])arg)[0], (int)((object[])arg)[1]);
                Rectangle r = (Rectangle)((object[])arg)[2];
                // Records the seven parameters this bitmap is built for, in the order
                // updateOverlay compares them: start and end frequency, min and max power,
                // rectangle width and height, curve count.
                this._overlayParams = new float[] { SA.StartFrequency, SA.EndFrequency, SA.MinimumPower, SA.MaximumPower, r.Width, r.Height, SA.Overlay.CurveCount };
                drawOverlay(_overlay, r, true);
            }
            catch (Exception ex)
            {
                // On any failure the bitmap is dropped and the parameters are replaced by zeros,
                // so the next updateOverlay call fails its cache check and starts a new draw.
                log("Overlay update error : " + ex.ToString());
                _overlay = null;
                _overlayParams = new float[8];
                // The active thread count is lowered here only on the failure path; updateOverlay
                // raises it before each start.
                _activeOverlayThreads--;
            }
        }

        /// <summary>
        /// Update overlay
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="specRect"></param>
        public void updateOverlay(int width, int height, Rectangle specRect)
        {
            // With no overlay, or an overlay without curves, the cached bitmap is cleared and no
            // thread is started.
            if (SA.Overlay == null)
            {
                _overlay = null;
                return;
            }

            if (SA.Overlay.CurveCount == 0)
            {
                _overlay = null;
                return;
            }

            // Reuses the existing bitmap when every value it was built for still matches. For
            // example, if only the window height changes, entry 5 differs and a rebuild starts.
            if (_overlay != null &&
                SA.StartFrequency == _overlayParams[0] && SA.EndFrequency == _overlayParams[1]
                && SA.MinimumPower == _overlayParams[2] && SA.MaximumPower == _overlayParams[3]
                && specRect.Width == _overlayParams[4] && specRect.Height == _overlayParams[5]
                && SA.Overlay.CurveCount == _overlayParams[6])
            {
                return;
            }

            // The stop flag is raised before the running draw thread is aborted, and cleared again
            // just before the new thread starts.
            _stopOverlayCalc = true;
            abortOverlayDrawProcess();

            _overlay = null;

            // A zero or negative size leaves _overlay null and starts no thread, so no overlay is
            // shown until a later call passes a usable size.
            if (width < 1 || height < 1)
            {
                return;
            }

            // A background thread, so it does not keep the process alive on exit; the bitmap
            // appears in _overlay once procUpdateOverlay finishes.
            _overlayDrawProcess = new Thread(new ParameterizedThreadStart(procUpdateOverlay));
            _overlayDrawProcess.Name = "Overlay Draw Thread";
            _overlayDrawProcess.IsBackground = true;

            _stopOverlayCalc = false;
            _activeOverlayThreads++;
            _overlayDrawProcess.Start(new object[] { width, height, specRect });
        }

        /// <summary>
        /// Draw the spectrum to screen
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        /// <param name="spectrum"></param>
        private void drawSpectrum(Graphics grfx, Rectangle _specRect, GraphicsPath spectrum, int pos)
        {
            try
            {
                // Nothing is drawn while SA.stopdrawing is set, not even the status text below.
                if (SA.stopdrawing) return;
                // Holds the spectrum path's lock for the whole trace and mask drawing, so any
                // other code that locks the same object waits until drawing ends.
                lock (_buffer.SpectrumPath)
                {
                    // When an overlay is loaded, the trace uses the overlay pen, and the min/max
                    // hold image and imported-trace rules below are skipped.
                    if (SA.Overlay != null)
                    {
                        grfx.DrawPath(_spectrumPenOverlay, spectrum);
                        if (_style == SpectrumStyle.File)
                        {
                            // In File style a 3-pixel, half-transparent copy of the same colour is
                            // drawn over the thin trace to give it a halo.
                            using (Pen pen = new Pen(Color.FromArgb(128, _spectrumPenOverlay.Color), 3)) grfx.DrawPath(pen, spectrum);
                        }
                    }
                    else
                    {
                        // The hold image is drawn first so the live trace lands on top of it.
                        if (SA.HoldMode != ValueHoldMode.None && _minMaxHoldImg != null)
                        {
                            grfx.DrawImage(_minMaxHoldImg, new Point(0, 0));
                        }

                        Pen pen = _spectrumPen;

                        if (!SA.ImportedMode)
                        {
                            grfx.DrawPath(pen, spectrum);
                        }
                        else
                        {
                            // For an imported MaxHold trace the path is not drawn; any other
                            // imported trace type draws it like live data.
                            if (SA.ActiveImport.TraceType != SCCImportTrace.MaxHold)
                            {
                                grfx.DrawPath(pen, spectrum);
                            }
                        }
                    }

                    // The mask line is clipped to the spectrum rectangle plus one pixel on the
                    // right and bottom edges. The clip stays set on grfx for the rest of this
                    // method.
                    if (_buffer.RefLine.PointCount > 0)
                    {
                        Rectangle r = new Rectangle(_specRect.X, _specRect.Y, _specRect.Width + 1, _specRect.Height + 1);
                        grfx.Clip = new Region(r);
                        grfx.DrawPath(_maskPen, _buffer.RefLine);
                    }
                }

                //Draw IP address if server
                if (SA.UseServer && !SA.ImportedMode)
                {
                    bool errorMsg = false;

                    //Format the draw string
                    string drawMsg = string.Format("Reconnects: {0}  Latency: {1}ms", SA.server.reconnects.ToString(), SA.server.latency);
                    // Seconds since the last successful read from the server. Above 10 the line
                    // gets an age note and is drawn in the error brush, e.g. 14 s gives "... Last
                    // responded 14 seconds ago".
                    int secondsSinceRead = (int)(DateTime.Now - SA.successfullRead).TotalSeconds;
                    if (secondsSinceRead > 10)
                    {
                        drawMsg += " Last responded " + secondsSinceRead + " seconds ago";
                        errorMsg = true;
                    }

                    float xoff = 20;
                    grfx.DrawString(AppRes.DevicePreffix + " Server: " + SA.server.ipAddress, _saPropertyUnitFont, _unitBrush,
                        new PointF(_specRect.X + xoff, _specRect.Y + 60));
                    grfx.DrawString(drawMsg, _saPropertyUnitFont, errorMsg ? _errorBrush : _unitBrush,
                        new PointF(_specRect.X + xoff, _specRect.Y + 80));
                }

                // The sweep-position line is shown only for sweeps slower than 0.05 and never for
                // imported data.
                if (SimpleSettings.AppSettings.ShowSweepPosition && SA.SweepTime > 0.05 && !SA.ImportedMode)
                {
                    // Marks the point before the current sweep position, clamped to 0, so pos 0
                    // uses index 0 and pos 25 uses index 24.
                    int cursorIndex = pos == 0 ? 0 : pos - 1;
                    grfx.DrawLine(_cursorPen,
                        specPointToScreen(new Point(_buffer.Points[cursorIndex].X, (int)SA.MinimumPower), _specRect),
                        specPointToScreen(new Point(_buffer.Points[cursorIndex].X, (int)SA.MaximumPower), _specRect)
                        );
                }
            }
            catch {  }
         }

        /// <summary>
        /// Draw the Marker information text area
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawMarkerInfoArea(Graphics grfx, Rectangle _specRect)
        {
            // Returns without drawing anything unless at least one marker has a type other than
            // None.
            bool someActive = false;
            foreach (SA_Marker mk in Markers) { if (mk.Type != Marker.None) { someActive = true; break; } }

            if (someActive)
            {
                try
                {
                    PointF DeltaMarkerPos = Point.Empty;
                    // Marker 0 is the reference for delta readings. While its location is still
                    // empty, every marker is drawn without delta, whatever its Delta setting.
                    DeltaMarkerPos = Markers[0].LocationOnSpectrum;
                    for (int n = 0; n < Markers.Count; n++)
                    {
                        // FREQ, MAX and MIN markers all use the same info call; any other type
                        // draws no info.
                        switch (Markers[n].Type)
                        {
                            case Marker.FREQ:
                                drawMarkerInfo(grfx, n, Markers[n].LocationOnSpectrum, DeltaMarkerPos, _specRect,
                                    ((DeltaMarkerPos == Point.Empty) ? false : Markers[n].Delta));
                                break;
                            case Marker.MAX:
                                drawMarkerInfo(grfx, n, Markers[n].LocationOnSpectrum, DeltaMarkerPos, _specRect,
                                    ((DeltaMarkerPos == Point.Empty) ? false : Markers[n].Delta));
                                break;
                            case Marker.MIN:
                                drawMarkerInfo(grfx, n, Markers[n].LocationOnSpectrum, DeltaMarkerPos, _specRect,
                                    ((DeltaMarkerPos == Point.Empty) ? false : Markers[n].Delta));
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log(ex.Message.ToString() + "\r\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Draw the Marker icons on the Spectrum
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawMarkerIconsOnSpectrum(Graphics grfx, Rectangle _specRect)
        {
            bool someActive = false;
            foreach (SA_Marker mk in Markers) { if (mk.Type != Marker.None) { someActive = true; break; } }

            if (someActive)
            {
                try
                {
                    for (int n = 0; n < Markers.Count; n++)
                    {

                        //we have to draw the markers in opposite order otherwise the first marker
                        //gets overwritten when the markers are at the exact same pos
                        int m = Markers.Count - n - 1;
                        switch (Markers[m].Type)
                        {
                            case Marker.FREQ:
                                {
                                    // A FREQ marker with index -1 has no place in the current
                                    // buffer. It marks the buffer as not ready and is drawn at its
                                    // last stored location.
                                    if (Markers[m].FrequencyIndex == -1)
                                    {
                                        _buffer.IsReady = false;
                                    }
                                    else
                                    {
                                        // Copies the current buffer point, so the marker follows
                                        // the trace level at its fixed frequency index.
                                        Markers[m].LocationOnSpectrum = _buffer.Points[Markers[m].FrequencyIndex];
                                    }

                                    // The 1 and -1 passed here and below set the icon's direction:
                                    // 1 for FREQ and MAX, -1 for MIN. The last argument compares
                                    // the marker level with _buffer.MaxMarkerLevel, using >= for
                                    // FREQ and > for MAX and MIN.
                                    drawMarker(grfx, specPointToScreen(Markers[m].LocationOnSpectrum, _specRect), 1, m, _specRect, (Markers[m].LocationOnSpectrum.Y >= _buffer.MaxMarkerLevel));
                                } break;
                            case Marker.MAX:
                                {
                                    // MAX and MIN markers are moved to the buffer's current peak
                                    // and minimum on every draw.
                                    Markers[m].LocationOnSpectrum = _buffer.MaxPeak;
                                    drawMarker(grfx, specPointToScreen(Markers[m].LocationOnSpectrum, _specRect), 1, m, _specRect, (Markers[m].LocationOnSpectrum.Y > _buffer.MaxMarkerLevel));
                                }
                                break;
                            case Marker.MIN:
                                {
                                    Markers[m].LocationOnSpectrum = _buffer.Min;
                                    drawMarker(grfx, specPointToScreen(Markers[m].LocationOnSpectrum, _specRect), -1, m, _specRect, (Markers[m].LocationOnSpectrum.Y > _buffer.MaxMarkerLevel));
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log(ex.Message.ToString() + "\r\n" + ex.StackTrace);
                }
            }
        }

        //******************************************************************

        /// <summary>
        /// Get the spectrum rectangle
        /// </summary>
        /// <returns></returns>
        private Rectangle getSpectrumRectangle()
        {
            // Fixed margins of 40 pixels left, 65 top and 65 bottom, plus _rightMargin on the
            // right. For example, an 800x600 control with _rightMargin 100 gives (40, 65, 660,
            // 470).
            return new Rectangle(40, 65, Width - 40 - _rightMargin, (Height - 65 * 2));
        }

        /// <summary>
        /// Draw the REF message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawREFmsg(Graphics grfx, Rectangle _specRect)
        {
            string str1 = "REF : ";
            // Reference level is -40 - Gain + Attenuation + RefOffset, plus 20 unless Lna is 1.
            // For example, Gain 20, Attenuation 10, RefOffset 0 and Lna 0 give -40 - 20 + 10 + 0 +
            // 20 = -30; with Lna 1 it is -50.
            string str2 = (-40 - SA.Gain + SA.Attenuation + SA.RefOffset + (SA.Lna==1?0:20)).ToString();
            string str3 = " dB";
            int width = getStringSize(str1 + str2, _unitFont).Width;
            // The text's right end is placed about 10 pixels before the spectrum rectangle's
            // width, 25 pixels above its bottom, using a width measured with _unitFont.
            Point pos = new Point(_specRect.Width - width - 10, _specRect.Bottom - 25);
            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            grfx.DrawString(str1 + str2 + str3, _saPropertyUnitFont, _REFBrush, pos);
            // While Gain is being edited, a rounded frame is drawn around the REF text on blink-on
            // frames only, coloured by the current edit state.
            if (_propertyInEdit == SAProperty.Gain)
            {
                if (_blinkOn)
                {
                    int dia = 10, siz = 1;
                    Rectangle r = new Rectangle(new Point(pos.X, pos.Y + 2), getStringSize(str1 + str2 + str3, _saPropertyUnitFont));
                    r.Inflate(siz, siz);
                    grfx.DrawPath(new Pen(_propertyInEditColors[this._propertyInEditState], 2), getRoundedRectangle(r, dia));
                }
            }
            grfx.SmoothingMode = SmoothingMode.None;
        }




        /// <summary>
        /// Draw the offset Message if any
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawOffsetMsg(Graphics grfx, Rectangle _specRect)
        {
            //Draw Offset message (if any)
            //Must be big and in the middle
            Point pos = new Point(_specRect.X + 20, _specRect.Y + 135);
            // Shown whenever an offset is set, and also while the offset or the max/min display
            // levels are being edited, so a zero value can still be seen during editing.
            if (SA.RefOffset != 0 || _propertyInEdit == SAProperty.RefOffset || _propertyInEdit == SAProperty.MaxLevel || _propertyInEdit == SAProperty.MinLevel)
            {
                string str1 = "Offset : ";
                // During an offset edit the typed text is shown in place of the stored offset.
                string str2 = _propertyInEdit == SAProperty.RefOffset ? _valueInEdit : SA.RefOffset.ToString();
                string str3 = " dB";
                // Editing MaxLevel or MinLevel reuses this slot: the label becomes the property
                // name, the value is the typed text and the unit is dBm.
                if (_propertyInEdit == SAProperty.MaxLevel || _propertyInEdit == SAProperty.MinLevel)
                {
                    str1 = _propertyInEdit.ToString() + " : ";
                    str2 = _valueInEdit;
                    str3 = " dBm";
                }
                grfx.SmoothingMode = SmoothingMode.AntiAlias;
                grfx.DrawString(str1 + str2 + str3, _saPropertyUnitFont, _errorBrush, pos);
                // The blinking frame is sized from the full drawn string and inflated by 1 pixel
                // so it surrounds the text.
                if (_propertyInEdit == SAProperty.RefOffset || _propertyInEdit == SAProperty.MaxLevel || _propertyInEdit == SAProperty.MinLevel)
                {
                    if (_blinkOn)
                    {
                        int dia = 10, siz = 1;
                        Rectangle r = new Rectangle(new Point(pos.X, pos.Y + 2), getStringSize(str1 + str2 + str3, _saPropertyUnitFont));
                        r.Inflate(siz, siz);
                        grfx.DrawPath(new Pen(_propertyInEditColors[this._propertyInEditState], 2), getRoundedRectangle(r, dia));
                    }
                }
                grfx.SmoothingMode = SmoothingMode.None;
            }
        }

        /// <summary>
        /// Draw the attenuation message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawAttmsg(Graphics grfx, Rectangle _specRect)
        {
            Point pos = new Point(_specRect.X + 20, _specRect.Y + 160);
            // Hidden when attenuation is 0 and not being edited; during an edit the typed text
            // replaces the stored value.
            if (SA.Attenuation > 0 || _propertyInEdit == SAProperty.Attenuation)
            {
                string str1 = "Att : ";
                string str2 = _propertyInEdit == SAProperty.Attenuation ? _valueInEdit : SA.Attenuation.ToString();
                string str3 = " dB";
                grfx.SmoothingMode = SmoothingMode.AntiAlias;
                grfx.DrawString(str1 + str2 + str3, _saPropertyUnitFont, _errorBrush, pos);
                if (_propertyInEdit == SAProperty.Attenuation && _blinkOn)
                {
                    int dia = 10, siz = 1;
                    Rectangle r = new Rectangle(new Point(pos.X, pos.Y + 2), getStringSize(str1 + str2 + str3, _saPropertyUnitFont));
                    r.Inflate(siz, siz);
                    grfx.DrawPath(new Pen(_propertyInEditColors[this._propertyInEditState], 2), getRoundedRectangle(r, dia));
                }
                grfx.SmoothingMode = SmoothingMode.None;
            }
        }

        /// <summary>
        /// Draw the Gain message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawGainmsg(Graphics grfx, Rectangle _specRect)
        {
            // Always drawn, 300 pixels below the spectrum top, showing the typed text while Gain
            // is being edited and SA.Gain otherwise.
            Point pos = new Point(_specRect.X + 20, _specRect.Y + 300);
            string str1 = "GAIN : ";
            string str2 = _propertyInEdit == SAProperty.Gain ? _valueInEdit : SA.Gain.ToString();
            string str3 = " dB (left for DEBUGGING)";
                grfx.SmoothingMode = SmoothingMode.AntiAlias;
                grfx.DrawString(str1 + str2 + str3, _saPropertyUnitFont, _errorBrush, pos);
                grfx.SmoothingMode = SmoothingMode.None;
        }


        /// <summary>
        /// Draw the Mask Information
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawMaskInfo(Graphics grfx, Rectangle _specRect)
        {
            // Nothing is drawn unless a reference line exists and is visible.
            if (SA.RefLine == null) return;
            if (!SA.RefLine.Visible) return;

            //Draw Freq / Level box title
            Point pos = new Point(_specRect.X + 20, _specRect.Y + 230);

            //Set edit text
            string t = "";
            // t holds the edit line and is drawn only during a mask frequency or level edit.
            // Frequency uses SA.Unit; a relative mask labels its level in dBm, any other mask in
            // dB.
            if (_propertyInEdit == SAProperty.RefLineFreq)
            {
                t = "Mask Center : " + _valueInEdit + " " + SA.Unit;
            }
            else if (_propertyInEdit == SAProperty.RefLineLevel)
            {
                if (SA.RefLine.IsRelative)
                {
                    t = "Mask Level : " + _valueInEdit + " dBm";
                }
                else
                {
                    t = "Mask Level : " + _valueInEdit + " dB";
                }
            }

            //Draw Text message
            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            // A name containing "FROM" gets that word drawn separately in the mask pen colour. The
            // rest of the name then starts 35 pixels further right, with "FROM" removed from it.
            if (SA.RefLine.Name.Contains("FROM"))
            {
                grfx.DrawString("FROM", _saPropertyNameFont, _maskPen.Brush, pos);
                pos = new Point(pos.X + 35, pos.Y);
            }
            if (_showMaskStatus)
            {
                // A mask with no compiled points has nothing to test against, so only its name is
                // shown, in the success brush.
                if (SA.RefLine.CompiledPoints.Length == 0)
                {
                    grfx.DrawString(SA.RefLine.Name.Replace("FROM", ""), _saPropertyNameFont, _successBrush, pos);
                }
                else
                {
                    // Pass or fail comes from _maskPassed, and the difference
                    // SA.RefLine.MaskSpectrumDelta is added to the text in either case.
                    if (_maskPassed)
                    {
                        grfx.DrawString(SA.RefLine.Name.Replace("FROM", "") + " : Pass (Δ " + SA.RefLine.MaskSpectrumDelta + " dB)", _saPropertyNameFont, _successBrush, pos);
                    }
                    else
                    {
                        grfx.DrawString(SA.RefLine.Name.Replace("FROM", "") + " : Fail (Δ " + SA.RefLine.MaskSpectrumDelta + " dB)", _saPropertyNameFont, _errorBrush, pos);
                    }
                }
            }
            else
            {
                grfx.DrawString(SA.RefLine.Name.Replace("FROM", ""), _saPropertyNameFont, _successBrush, pos);
            }

            if (_propertyInEdit == SAProperty.RefLineFreq || _propertyInEdit == SAProperty.RefLineLevel)
            {
                pos = new Point(_specRect.X + 20, _specRect.Y + 245);
                grfx.DrawString(t, _saPropertyValueFont, _errorBrush, pos);
                Size sz = getStringSize(t, _saPropertyValueFont);
                if (_blinkOn)
                {
                    int dia = 10, siz = 1;
                    // The frame is 5% wider than the measured text, then inflated by 1 pixel.
                    Rectangle r = new Rectangle(new Point(pos.X, pos.Y + 2), new Size((int)(sz.Width * 1.05), sz.Height));
                    r.Inflate(siz, siz);
                    grfx.DrawPath(new Pen(_propertyInEditColors[this._propertyInEditState], 2), getRoundedRectangle(r, dia));
                }
            }
            grfx.SmoothingMode = SmoothingMode.None;
        }

        /// <summary>
        /// Draw temporary messages
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawTemporaryMessages(Graphics grfx, Rectangle _specRect)
        {
            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            // TemporaryMessage holds the text in [0] and a remaining time in [1]. The box is drawn
            // while [1] is positive, and each draw subtracts _graphicsThreadTimeout. For example,
            // 3000 with a timeout of 100 shows the message for 30 draws.
            if ((int)SA.TemporaryMessage[1] > 0)
            {
                Size sizeNeeded = getStringSize(SA.TemporaryMessage[0].ToString(), _tmpErrorMsgFont);
                int dia = 15, siz = 5;

                grfx.SmoothingMode = SmoothingMode.AntiAlias;
                // The box is centred in the spectrum rectangle, 500 pixels wide when the text
                // contains "kHz" and 450 otherwise, as tall as the text and then inflated by 5
                // pixels.
                Rectangle r = new Rectangle(new Point(_specRect.X + (_specRect.Width - (SA.TemporaryMessage[0].ToString().Contains("kHz") ? 500 : 450)) / 2, _specRect.Y + _specRect.Height / 2 - sizeNeeded.Height / 2), new Size(SA.TemporaryMessage[0].ToString().Contains("kHz") ? 500 : 450, sizeNeeded.Height));
                r.Inflate(siz, siz);
                grfx.FillPath(_errorBrush, getRoundedRectangle(r, dia));
                grfx.DrawString(SA.TemporaryMessage[0].ToString(), _tmpErrorMsgFont, _labelColorUnit, r, _drawCenter);
                SA.TemporaryMessage[1] = ((int)SA.TemporaryMessage[1] - _graphicsThreadTimeout);
                grfx.SmoothingMode = SmoothingMode.None;
            }
            grfx.SmoothingMode = SmoothingMode.None;
        }

        /// <summary>
        /// Draw tracking images
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawTrackingImages(Graphics grfx, Rectangle _specRect)
        {

            ////Draw Tracking icons according to the settings
            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            // Only one tracking aid is drawn per frame, in this priority: single-frequency line,
            // then the RBW polygon, then the mouse frequency, then the overlay hover readout.
            if (!_trackingPos.IsEmpty)
            {
                //Single Freq tracking
                    grfx.DrawLine(_trackingLinePen, new PointF(_trackingPos.X, _specRect.Y), new PointF(_trackingPos.X, _specRect.Y + _specRect.Height));
                // Shows the frequency under the tracking line, converted from screen to spectrum
                // coordinates.
                drawFrequencyInfoAt(grfx, new string[] { SA.getFreqString(pointFromScreen(_trackingPos, _specRect).X) }, _trackingPos, true, _specRect, true);

            }
            else
            {
                // The polygon's points 0 and 2 are its two frequency edges, and their frequencies
                // are shown as a range.
                if (_trackingPoly.Length != 0)
                {
                    //RBW image tracking
                    grfx.FillPolygon(_trackingPolygonFillBrush, _trackingPoly);
                    string[] freqs = new string[] {
                            SA.getFreqString(pointFromScreen(_trackingPoly[0], _specRect).X),
                            SA.getFreqString(pointFromScreen(_trackingPoly[2], _specRect).X)
                        };
                    // Puts the lower frequency first, so the label reads low ... high whichever
                    // direction the polygon was dragged.
                    if (pointFromScreen(_trackingPoly[0], _specRect).X > pointFromScreen(_trackingPoly[2], _specRect).X)
                    {
                        freqs = new string[] {
                                SA.getFreqString(pointFromScreen(_trackingPoly[2], _specRect).X),
                                SA.getFreqString(pointFromScreen(_trackingPoly[0], _specRect).X)
                            };
                    }
                    // The label is anchored at point 2's x and the vertical middle of the spectrum
                    // rectangle.
                    Point drawAt = new Point((int)_trackingPoly[2].X, (_specRect.Height / 2) + _specRect.Y);
                    drawFrequencyInfoAt(grfx, freqs, drawAt, true, _specRect, true);

                }
                else
                {
                    if (_showFreqOnMousePos && !_mousePosition.IsEmpty)
                    {
                        string f = SA.getFreqString(pointFromScreen(_mousePosition, _specRect).X);
                        drawFrequencyInfoAt(grfx, new string[] { f }, _mousePosition, true, _specRect, true);
                    }
                    else
                    {
                        //Overlay curve points draw
                        if (SA.Overlay != null)
                        {
                            if (!_mousePosition.IsEmpty)
                            {
                                if (SA.Overlay.CurveCount > 0)
                                {
                                    PointF pos = pointFromScreen(_mousePosition, _specRect);
                                    float x = pos.X;
                                    int curvesAbove = 0;
                                    // Overlay columns within half a frequency step of the cursor
                                    // count as under the mouse. For example, a FrequencyStep of
                                    // 1000 gives an allowedDelta of 500.
                                    int allowedDelta = (int)(SA.FrequencyStep / 2d);
                                    foreach (SCC_CompilerPoint cp in SA.Overlay.Overlay)
                                    {
                                        {
                                            // Counts the points of every matching column that lie
                                            // above the cursor's level, and snaps x to the
                                            // frequency of the last matching column.
                                            if (Math.Abs(cp.Freq - pos.X) <= allowedDelta)
                                            {
                                                x = cp.Freq;
                                                foreach (Point k in cp.Points)
                                                {
                                                    if (k.Y > pos.Y) curvesAbove++;
                                                }
                                            }
                                        }
                                    }
                                    // The readout appears only when at least one overlay point
                                    // lies above the cursor.
                                    if (curvesAbove > 0)
                                    {
                                        // The frequency is divided by the numeric value of SA.Unit
                                        // and rounded to one decimal. For example, if that value
                                        // were 1000000, x = 2450000000 would show as 2450.0; the
                                        // level is shown with one decimal.
                                        drawFrequencyInfoAt(grfx, new string[] { Math.Round(((double)x / (int)SA.Unit), 1).ToString(CultureInfo.InvariantCulture) + " " + SA.Unit.ToString() + "\r\n" + pos.Y.ToString("0.0", CultureInfo.InvariantCulture) + "dBm\r\nOverlay = " + curvesAbove.ToString() },
                                            _mousePosition, true, _specRect, false);
                                    }


                                }
                            }
                        }
                    }
                }



            }
            grfx.SmoothingMode = SmoothingMode.None;
        }


        /// <summary>
        /// Draw the frequency information just above the tracking cursor
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="freqInfo"></param>
        /// <param name="drawOn"></param>
        private void drawFrequencyInfoAt(Graphics grfx, string[] freqInfo, PointF drawOn, bool outline, Rectangle _specRect, bool drawUnit)
        {
            int fontMargin = 2;
            int draw_off = 75;
            // Two entries are joined as "first ... second"; any entries after the second are
            // ignored.
            string drawMsg = freqInfo[0];
            if (freqInfo.Length > 1)
            {
                drawMsg += " ... " + freqInfo[1];
            }

            string unit = SA.Unit.ToString();
            Size msgSize = getStringSize(drawMsg, _saPropertyValueFont);
            // Text taller than 75 pixels, such as the three-line overlay readout in a large font,
            // gets a 7-pixel margin instead of 2.
            if (msgSize.Height > 75)
            {
                fontMargin = 7;
            }
            Size unitSize = new Size(0, 0);
            if (drawUnit)
            {
                unitSize = getStringSize(unit, _saPropertyValueFont);
            }

            // By default the label starts just right of the cursor, after twice the tracking pen
            // width plus the margin, and sits 75 pixels plus its own height above the point. For
            // example, X 100 with pen width 1 and margin 2 gives x = 104.
            Point drawLoc = new Point((int)drawOn.X + (int)_trackingLinePen.Width * 2 + fontMargin, (int)drawOn.Y - (msgSize.Height + fontMargin) - draw_off);
            // In the right half of the spectrum the label is flipped to the left of the cursor so
            // it stays inside the plot.
            if (drawOn.X > _specRect.X + (_specRect.Width / 2))
            {
                drawLoc = new Point((int)drawOn.X - msgSize.Width - unitSize.Width - (int)_trackingLinePen.Width * 2 - fontMargin - 10, (int)drawOn.Y - (msgSize.Height + fontMargin) - draw_off);
            }

            // Only the top edge is clamped; the label is never pushed above the spectrum
            // rectangle.
            if (drawLoc.Y < _specRect.Y)
            {
                drawLoc.Y = _specRect.Y;
            }

            //Draw background
            Rectangle r = new Rectangle(drawLoc, new Size(msgSize.Width + unitSize.Width + 10, msgSize.Height));
            r.Inflate(fontMargin, fontMargin);
            GraphicsPath gp = getRoundedRectangle(r, 10);

            grfx.FillPath(_labelColorBGLight, gp);

            //Draw label
            grfx.DrawString(drawMsg, _saPropertyValueFont,
                _labelColorUnit, new Rectangle(drawLoc, new Size(msgSize.Width + 20, msgSize.Height + fontMargin)), _drawCenter);

            //Draw unit
            if (drawUnit)
            {
                grfx.DrawString(unit, _saPropertyValueFont, _labelColorUnitDark,
                r, _drawRight);
            }
        }

        /// <summary>
        /// Draw the error message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawErrorMessage(Graphics grfx, Rectangle _specRect)
        {
            // The size is measured with _errorMsgFont but the text is drawn with _tmpErrorMsgFont,
            // in a box 450 pixels wide centred in the spectrum area.
            Size sizeNeeded = getStringSize(SA.SAError, _errorMsgFont);
            int dia = 15, siz = 5;

            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(new Point(_specRect.X + (_specRect.Width - 450) / 2, _specRect.Y + _specRect.Height / 2 - sizeNeeded.Height / 2), new Size(450, sizeNeeded.Height));
            r.Inflate(siz, siz);
            grfx.FillPath(_errorBrush, getRoundedRectangle(r, dia));
            grfx.DrawString(SA.SAError, _tmpErrorMsgFont, _labelColorUnit, r, _drawCenter);
            // Each draw of the error box also counts down the temporary message's remaining time,
            // the same way drawTemporaryMessages does.
            SA.TemporaryMessage[1] = ((int)SA.TemporaryMessage[1] - _graphicsThreadTimeout);
            grfx.SmoothingMode = SmoothingMode.None;
        }

        /// <summary>
        /// Draw the OVLD Message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawOvldMessage(Graphics grfx, Rectangle _specRect)
        {
            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            // A peak with X equal to 0 is treated as no peak yet, and no overload check is made.
            if (_buffer.MaxPeak.X != 0)
            {
                if (SA.Family != SpectrumFamily.Sub3.ToString())
                {
                    // Outside the Sub3 family, overload means the peak less RefOffset and 20
                    // exceeds OverloadLevel, or the device reports it. For example, with
                    // OverloadLevel -10 and offset 0, a peak of 15 gives -5 > -10 and the box is
                    // shown; a peak of -5 gives -25 and it is not.
                    if (_buffer.MaxPeak.Y - SA.RefOffset - 20 > SA.OverloadLevel || SA.DeviceOverload)
                    {
                        Point pos = new Point(_specRect.X + 20, _specRect.Y + 280);
                        int dia = 10, siz = 2;
                        grfx.SmoothingMode = SmoothingMode.AntiAlias;
                        Rectangle r = new Rectangle(pos, new Size(150, 25));
                        r.Inflate(siz, siz);
                        grfx.FillPath(_errorBrush, getRoundedRectangle(r, dia));
                        // After the box is filled, the rectangle is widened by 5 pixels on each
                        // side only for text layout, so the centred word has room.
                        r.Inflate(5, 0);
                        grfx.DrawString("OVERLOAD", _tmpErrorMsgFont, _unitBrush, r, _drawCenter);
                        grfx.SmoothingMode = SmoothingMode.None;
                    }
                }
                else
                {


                    // For Sub3 the threshold is Gain + Attenuation + RefOffset - 20 * 2^Lna. For
                    // example, with all three at 0 it is -20 with Lna 0 and -40 with Lna 1.
                    if (_buffer.MaxPeak.Y > SA.Gain + SA.Attenuation + SA.RefOffset - 20 * (int)Math.Pow(2d, SA.Lna) || SA.DeviceOverload)
                    {
                        Point pos = new Point(_specRect.X + 20, _specRect.Y + 280);
                        int dia = 10, siz = 2;
                        grfx.SmoothingMode = SmoothingMode.AntiAlias;
                        Rectangle r = new Rectangle(pos, new Size(150, 25));
                        r.Inflate(siz, siz);
                        grfx.FillPath(_errorBrush, getRoundedRectangle(r, dia));
                        r.Inflate(5, 0);
                        grfx.DrawString("OVERLOAD", _tmpErrorMsgFont, _unitBrush, r, _drawCenter);
                        grfx.SmoothingMode = SmoothingMode.None;
                    }
                }
            }
            grfx.SmoothingMode = SmoothingMode.None;
        }

        /// <summary>
        /// Draw the average message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawAvgMessage(Graphics grfx, Rectangle _specRect)
        {
            // More than one sample means averaging. The count filled so far comes from the average
            // stack, or from the import's DrawNumber when showing imported data, e.g. "Average
            // 3/10".
            if (SA.SampleCount > 1)
            {
                int samples = SA.avgStack.Count;
                if (SA.ImportedMode)
                {
                    samples = SA.ActiveImport.DrawNumber;
                }
                grfx.DrawString("Average " + samples + "/"
                     + SA.SampleCount, _saPropertyValueFont,
                     _avgIndicatorBrush, new PointF(_specRect.X + 20, _specRect.Y + 100));
            }
            else if(SA.HoldMode != ValueHoldMode.None ||
                    (SA.ImportedMode && SA.ActiveImport.TraceType==SCCImportTrace.Overwrite))
            {
                string holdDisplay = "HOLD";
                string minDisplay = "MIN";
                string maxDisplay = "MAX";

                PointF p = new PointF(_specRect.X + 20, _specRect.Y + 100);
                // w adds up the widths of the labels already drawn, so MIN, MAX and HOLD sit side
                // by side on one line; MinMaxHold shows both MIN and MAX.
                int w= 0;                
                
                if (SA.HoldMode == ValueHoldMode.MinHold || SA.HoldMode == ValueHoldMode.MinMaxHold)
                {
                    grfx.DrawString(minDisplay, _saPropertyValueFont,
                    _minSpectrumPen.Brush, p);
                    w = getStringSize(minDisplay, _saPropertyValueFont).Width;
                }
                
                if (SA.HoldMode == ValueHoldMode.MaxHold || SA.HoldMode == ValueHoldMode.MinMaxHold)
                {
                    grfx.DrawString(maxDisplay, _saPropertyValueFont,
                    _maxSpectrumPen.Brush, new PointF(p.X + w, p.Y));
                    w += getStringSize(maxDisplay, _saPropertyValueFont).Width;
                }
                
                grfx.DrawString(holdDisplay + " " + SA.HoldSampleCount, _saPropertyValueFont,
                     _avgIndicatorBrush, new PointF(p.X + w, p.Y));
            }
        }


        /// <summary>
        /// Draw the LNA Message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawLNAmsg(Graphics grfx, Rectangle _specRect)
        {
            // The LNA line is drawn when the LNA is on or while it is being edited, so the Off
            // state shows only during editing.
            if (SA.Lna == 1 || _propertyInEdit == SAProperty.LNA)
            {
                string str1 = "LNA : ";
                string str2 = " Off";
                if (SA.Lna == 1)
                {
                    str2 = " On";
                }
                grfx.SmoothingMode = SmoothingMode.AntiAlias;
                grfx.DrawString(str1 + str2, _saPropertyUnitFont, _errorBrush, new PointF(_specRect.X + 20, _specRect.Y + 185));
                grfx.SmoothingMode = SmoothingMode.None;
            }
        }

        /// <summary>
        /// Draw Signal ID message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawSignalIDmsg(Graphics grfx, Rectangle _specRect)
        {
            // ID MODE is shown 108 pixels left of the right edge and 50 above the bottom, while
            // signal ID is on or being edited.
            if (SA.SignID == 1 || _propertyInEdit == SAProperty.SignalID)
            {
                string str1 = "ID MODE";
                grfx.SmoothingMode = SmoothingMode.AntiAlias;
                grfx.DrawString(str1, _saPropertyUnitFont, _REFBrush, new PointF(_specRect.Right - 108, _specRect.Bottom - 50));
                grfx.SmoothingMode = SmoothingMode.None;
            }
        }


        /// <summary>
        /// Draw the Detector message
        /// </summary>
        /// <param name="grfx"></param>
        /// <param name="_specRect"></param>
        private void drawDetectormsg(Graphics grfx, Rectangle _specRect)
        {
            string str1 = "DETECT : ";
            string str2 = SA.Detect_mode.ToString();
            // The width is measured with _unitFont to centre the text horizontally, then shifted
            // right by 15 pixels.
            int width = getStringSize(str1 + str2, _unitFont).Width;
            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            grfx.DrawString(str1 + str2, _saPropertyUnitFont, _REFBrush, new PointF(_specRect.Width / 2 - width / 2 + 15, _specRect.Bottom - 25));
            grfx.SmoothingMode = SmoothingMode.None;
        }


    }
}
