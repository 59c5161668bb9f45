/*
 * Draws the analyzer's static frame and runs the inline numeric editor for a selected property.
 * The frame is the background, the power grid with its dB labels, the border, the frequency, span
 * and sweep captions, family-specific status messages, GPS/MON badges and the overlay legend.
 * createGrid calls setAxisUnits first to rebuild the power levels it then draws and labels, and
 * OnPaint chooses the spectrum rectangle and advances the blink phase used while editing. Two
 * endless background loops share _graphicsThreadTimeout as their period: one rebuilds _buffer
 * under its WriteLock while a device is detected, and the other marshals Refresh onto the UI
 * thread. The editing methods change the text in _valueInEdit and then call
 * updatePropertyInEditState, which parses it, scales it by SA.Unit and sets _propertyInEditState
 * to 0–3.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using SpectrumAnalyzerControl;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace SpectrumAnalyzerControl
{
	public partial class SA_Display : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Draws spectrum grid.
		/// </summary>
		private void createGrid(Graphics grfx, Rectangle _specRect, Size size)
		{
			// The fill covers the whole control size, not only _specRect, so labels drawn outside
			// the plot from an earlier frame are cleared too.
			grfx.FillRectangle(_BGFillBrush, 0, 0, size.Width, size.Height);

			// Must run before the grid code below, because it rebuilds _verticalMinorGridNames,
			// which every power line and label here reads.
			setAxisUnits();

			#region -- Create minor grid --

			// prepare the grid
			// horizontal lines
			float hStep = _specRect.Width / horizontalMinorGrid;
			// Only the inner division lines are drawn (i from 1 to n-1), because the border
			// rectangle supplies the edges; e.g. width 800 with 10 divisions gives hStep 80 and
			// lines at X+80 … X+720.
			for (int i = 1; i < horizontalMinorGrid; i++)
				grfx.DrawLine(_minorGridPen, _specRect.X + (i * hStep), _specRect.Y, _specRect.X + i * hStep, _specRect.Y + _specRect.Height);

			// vertical lines
			for (int i = 1; i < _verticalMinorGridNames.Length; i++)
			{
				// Index 0 is the top level (the maximum power), which sits on the border, so this
				// loop starts at 1.
				Point p = specPointToScreen(new Point(0, _verticalMinorGridNames[i]), _specRect);
				grfx.DrawLine(_minorGridPen, _specRect.X, p.Y, _specRect.X + _specRect.Width, p.Y);				
			}

			#endregion

			grfx.SmoothingMode = SmoothingMode.AntiAlias;
			// The label at index 1 is skipped when it lies within 1 dB of the top label, and the
			// second-to-last when it lies within 1 dB of the bottom label, so labels do not
			// overlap; e.g. max 1 gives levels 1, 0, … and the 0 label is dropped.
			int epsilon = 1;
			for (int i = 0; i < _verticalMinorGridNames.Length; i++)
			{
				if (i == 1)
				{
					if (Math.Abs(_verticalMinorGridNames[i] - _verticalMinorGridNames[0]) <= epsilon)
						continue;
				}
				else if (i == _verticalMinorGridNames.Length - 2)
				{
					if (Math.Abs(_verticalMinorGridNames[i] - _verticalMinorGridNames[i + 1]) <= epsilon)
						continue;
				}

				int padding = 2;
				Point p = specPointToScreen(new Point(0, _verticalMinorGridNames[i]), _specRect);
				// Each label is right-aligned in a 20 px tall box centred on its grid line and
				// ending padding pixels left of the plot.
				grfx.DrawString(_verticalMinorGridNames[i].ToString(), _unitFont, _labelColorUnit, new Rectangle(0, p.Y - 10, _specRect.X - padding, 20), _drawRight);
			}
			grfx.SmoothingMode = SmoothingMode.None;

			Rectangle borderRect = _specRect;
			// The border is widened by one pixel on each side and two pixels in height, so it sits
			// just outside the plotted area.
			borderRect.Height += 2;
			borderRect.X = borderRect.X - 1;
			borderRect.Width = borderRect.Width + 2;
			grfx.DrawRectangle(_borderPen, borderRect);

			if (_showMiddleFreqLine)
			{
				// The centre line uses half the division count times hStep, so it lands midway
				// even when the count is odd.
				grfx.DrawLine(_borderPen, _specRect.X + (horizontalMinorGrid / 2f) * (hStep), _specRect.Y, _specRect.X + horizontalMinorGrid / 2f * (hStep), _specRect.Y + _specRect.Height + 1);
			}

			// Trying to find the good vertical position for the y unit label
            int unitLabelLevel = (_verticalMinorGridNames[0] + _verticalMinorGridNames[_verticalMinorGridNames.Length - 1]) / 2; //prumer
            // Starts from the integer mean of the top and bottom levels and moves to the first
            // grid level below that mean, plus 5 dB, so the unit text sits between two lines; e.g.
            // 0…-100 gives mean -50, first lower level -60, label at -55.
            for (int i = 0; i < _verticalMinorGridNames.Length; i++)
            {
                if (_verticalMinorGridNames[i] < unitLabelLevel)
                {
                    unitLabelLevel = _verticalMinorGridNames[i] + 5;
                    break;
                }
            }

            grfx.SmoothingMode = SmoothingMode.AntiAlias;
            Point y_p = specPointToScreen(new Point(0, unitLabelLevel), _specRect);
            grfx.DrawString(_yAxisUnit, _unitLabelFont, _labelColorAxisUnit, new Point(3, y_p.Y - 10));
            grfx.SmoothingMode = SmoothingMode.None;



			// For START, CENTER, STOP and SPAN, the raw typed text is shown while that property is
			// in edit, with the sixth argument true; otherwise the device value is formatted by
			// getFreqString.
			if(_propertyInEdit == SAProperty.Start)
				drawFrequencyInfo(grfx, "START", _valueInEdit, new PointF(_specRect.X, _specRect.Y + _specRect.Height + 12), ContentAlignment.MiddleLeft, true, false, _labelColorBGLight, SA.Unit.ToString());
			else
				drawFrequencyInfo(grfx, "START", SA.getFreqString(SA.StartFrequency, false), new PointF(_specRect.X, _specRect.Y + _specRect.Height + 12), ContentAlignment.MiddleLeft, false, false, _labelColorBGLight, SA.Unit.ToString());

			if(_propertyInEdit == SAProperty.Center)
				drawFrequencyInfo(grfx, "CENTER", _valueInEdit, new PointF(_specRect.X + _specRect.Width / 2f, _specRect.Y + _specRect.Height + 12), ContentAlignment.MiddleCenter, true, false, _labelColorBGLight, SA.Unit.ToString());
			else
				drawFrequencyInfo(grfx, "CENTER", SA.getFreqString(SA.CenterFrequency, false), new PointF(_specRect.X + _specRect.Width / 2f, _specRect.Y + _specRect.Height + 12), ContentAlignment.MiddleCenter, false, false, _labelColorBGLight, SA.Unit.ToString());

			if (_propertyInEdit == SAProperty.Stop)
				drawFrequencyInfo(grfx, "STOP", _valueInEdit, new PointF(_specRect.X + _specRect.Width, _specRect.Y + _specRect.Height + 12), ContentAlignment.MiddleRight, true, false, _labelColorBGLight, SA.Unit.ToString());
			else
				drawFrequencyInfo(grfx, "STOP", SA.getFreqString(SA.EndFrequency, false), new PointF(_specRect.X + _specRect.Width, _specRect.Y + _specRect.Height + 12), ContentAlignment.MiddleRight, false, false, _labelColorBGLight, SA.Unit.ToString());

			if(_propertyInEdit == SAProperty.Span)
				drawFrequencyInfo(grfx, "SPAN", _valueInEdit, new PointF(_specRect.X + _specRect.Width / 2f, _specRect.Y - 57), ContentAlignment.MiddleCenter, true, true, _labelColorBGLight, SA.Unit.ToString());
			else
				drawFrequencyInfo(grfx, "SPAN", SA.getFreqString(SA.Span, false), new PointF(_specRect.X + _specRect.Width / 2f, _specRect.Y - 57), ContentAlignment.MiddleCenter, false, true, _labelColorBGLight, SA.Unit.ToString());

			// DIV is always span divided by ten, independent of horizontalMinorGrid; e.g. a span
			// of 100 MHz reads 10 MHz.
			drawFrequencyInfo(grfx, "DIV", SA.getFreqString(SA.Span / 10f, false), new PointF(_specRect.X + _specRect.Width, _specRect.Y - 57), ContentAlignment.MiddleRight, false, true, _labelColorBGDark, SA.Unit.ToString());
			// Sweep time is shown only for live data, rounded to one decimal with invariant
			// formatting so the separator is always a dot.
			if(!SA.ImportedMode)
				drawFrequencyInfo(grfx, "SWEEP TIME", Math.Round(SA.SweepTime , 1).ToString(CultureInfo.InvariantCulture), new PointF(_specRect.X, _specRect.Y - 57), ContentAlignment.MiddleLeft, false, true, _labelColorBGDark, "sec");

            // Sub3 shows RBW/VBW and LNA messages, and every other family shows the signal-ID
            // message; V2 adds RBW/VBW below, and all families except V1 get the detector message.
            if (SA.Family == SpectrumFamily.Sub3.ToString())
            {
                drawRVMessages(grfx, _specRect, (RBW)SA.ResolutionBandwidth, (VBW)SA.VideoBandwidth);
                drawLNAmsg(grfx, _specRect);
            }
            else
            {
                drawSignalIDmsg(grfx, _specRect);
            }

			if (SA.Family == SpectrumFamily.V2.ToString())
			{
				drawRVMessages(grfx, _specRect, (RBW)SA.ResolutionBandwidth, (VBW)SA.VideoBandwidth);
			}

			if (SA.Family != SpectrumFamily.V1.ToString())
			{
				drawDetectormsg(grfx, _specRect);
			}

			if (SA.ImportedMode && SA.ActiveImport != null)
            {
                // NaN in either coordinate means the import carries no position, so no GPS badge
                // is drawn.
                if (!double.IsNaN(SA.ActiveImport.Latitude) && !double.IsNaN(SA.ActiveImport.Longitude))
                {
                    grfx.SmoothingMode = SmoothingMode.AntiAlias;

                    int X = _specRect.X + _specRect.Width / 2 + 80;
                    // The badge starts 80 px right of centre and is then shifted halfway into the
                    // gap left before the right edge, minus 70 and _freqInfoRectWidth; e.g. X 50,
                    // width 1000, _freqInfoRectWidth 200 gives 630, then 630 + 150/2 = 705.
                    X += (_specRect.X + _specRect.Width - X - 70 - _freqInfoRectWidth) / 2; 
                    Rectangle GPSrect = new Rectangle(X, _specRect.Y - 42, 65, 29);

                    using (GraphicsPath p = getRoundedRectangle(GPSrect, 8)) grfx.FillPath(_labelColorBGLight, p);
                    grfx.DrawString("GPS", _saPropertyValueFont, _labelColorUnit, GPSrect, _drawCenter);

                    grfx.SmoothingMode = SmoothingMode.None;
                }
            }

            if (!SA.ImportedMode)
            {
                // The MON badge uses the same position as the GPS badge; GPS needs imported mode
                // and MON needs live mode, so only one of them can be drawn.
                if (SA.monitor != null)
                {
                    grfx.SmoothingMode = SmoothingMode.AntiAlias;

                    int X = _specRect.X + _specRect.Width / 2 + 80;
                    X += (_specRect.X + _specRect.Width - X - 70 - _freqInfoRectWidth) / 2; 
                    Rectangle MONrect = new Rectangle(X, _specRect.Y - 42, 75, 29);

                    using (GraphicsPath p = getRoundedRectangle(MONrect, 8)) grfx.FillPath(_labelColorBGLight, p);
                    grfx.DrawString("MON", _saPropertyValueFont, _labelColorUnit, MONrect, _drawCenter);

                    grfx.SmoothingMode = SmoothingMode.None;
                }
            }


            // The legend is drawn only when the plot is wider than 910 px, and its offset grows by
            // a quarter of the extra width; e.g. width 1110 puts it 160 + 50 px from the plot's
            // left edge.
            if (SA.Overlay != null && _specRect.Width > 910)
            {
                int legend_radius = 8;
                int legend_X = 160;
                Rectangle legendRect = new Rectangle(_specRect.X + legend_X + (_specRect.Width - 910) / 4, _specRect.Y + _specRect.Height + 12, 210, 29);


                grfx.SmoothingMode = SmoothingMode.AntiAlias;
                GraphicsPath roundedRect = getRoundedRectangle(legendRect, legend_radius);
                // The gradient rectangle is one pixel wider on each side than the legend, so the
                // rounded ends are fully covered by the blend.
                LinearGradientBrush gLgb = new LinearGradientBrush(new Rectangle(legendRect.X - 1, legendRect.Y, legendRect.Width + 2, legendRect.Height), getOverlayColor(1), getOverlayColor(1), 0f, false);
                ColorBlend cb = new ColorBlend();
                cb.Positions = new float[] { 0, 1f / 5, 2f / 5, 3f / 5, 4f / 5, 1f };
                // Six stops sample getOverlayColor at 1, 127, 255, 255, 383 and 511; the repeated
                // 255 gives a flat band in the middle fifth.
                cb.Colors = new Color[] { getOverlayColor(1), getOverlayColor(127), getOverlayColor(255), getOverlayColor(255), getOverlayColor(383), getOverlayColor(511) };

                gLgb.InterpolationColors = cb;
                grfx.FillPath(gLgb, roundedRect);
                gLgb.Dispose();
                roundedRect.Dispose();

                using (SolidBrush brush = new SolidBrush(Color.White)) grfx.DrawString("1", _legendFont, brush, new Point(legendRect.X + 14, legendRect.Y + legendRect.Height / 2 + 2), _drawCenter);
                // The right end shows the curve count but never less than 2, so the scale always
                // reads from 1 to at least 2.
                string str = SA.Overlay.CurveCount.ToString();
                if (SA.Overlay.CurveCount < 2)
                    str = "2";

                Size len = getStringSize(str, _legendFont);
                // The x position is pulled left by half the measured text width so that numbers of
                // different lengths stay inside the right end.
                using (SolidBrush brush = new SolidBrush(Color.White)) grfx.DrawString(str, _legendFont, brush, new Point(legendRect.X + (legendRect.Width + 1) - len.Width / 2, legendRect.Y + legendRect.Height / 2 + 2), _drawCenter);
                // The midpoint label is shown only for more than four curves, as ceil(count/2);
                // e.g. 7 curves prints 4.
                using (SolidBrush brush = new SolidBrush(Color.White)) grfx.DrawString((SA.Overlay.CurveCount > 4 ? ((int)Math.Ceiling(SA.Overlay.CurveCount / 2.0f)).ToString() : ""), _legendFont, brush, new Point(legendRect.X + (int)(legendRect.Width * 0.500f) + 1, legendRect.Y + legendRect.Height / 2 + 2), _drawCenter);
                grfx.SmoothingMode = SmoothingMode.None;
            }
		}

		/// <summary>
		/// Builds the power levels for the grid, top to bottom (the maximum, then multiples of 10
		/// below it, then the minimum), and the optional frequency labels for the horizontal axis.
		/// </summary>
		private void setAxisUnits()
		{
			int displayDistance = 10;
			int max = (int)SA.MaximumPower;
			int min = (int)SA.MinimumPower;
			// Integer division: a 95 dB range gives 9.
			this.verticalMinorGrid = (max - min)/10;

			// Rounding top value
			List<int> _verticalGridNames = new List<int>();
			_verticalGridNames.Add(max);

			int bias = max - displayDistance;
			// bias becomes the first multiple of 10 strictly below max; C# % keeps the sign, so
			// max 25 gives 20, max -35 gives remainder -5 and bias -40, and a max already on a
			// multiple of 10, e.g. 20, gives 10.
			if (max % 10 != 0)
			{
				int remainder = max % 10;
				if (max > 0)
					bias = max - remainder;
				else
					bias = max - (10 + remainder);
			}

			// Adds levels strictly above min; min is appended after the loop unless it is already
			// the last entry, so e.g. -35…-100 gives -35, -40, …, -90, -100.
			for (int t = bias; t > min; t -= displayDistance)
			{
				_verticalGridNames.Add(t);
			}

			if (_verticalGridNames[_verticalGridNames.Count - 1] != min)
				_verticalGridNames.Add(min);

			_verticalMinorGridNames = _verticalGridNames.ToArray();


			// The array has one slot per division edge; only the centre (mode 1) or both ends plus
			// the centre (mode 3) are filled, values divided by 1,000,000, and every other slot
			// stays null.
			horizontalMinorGridNames = new string[(int)(horizontalMinorGrid + 1)];
			float divisionSpan = (SA.EndFrequency - SA.StartFrequency) / horizontalMinorGrid;
			for (int i = 0; i < (horizontalMinorGrid + 1); i++)
			{
				if (_horizontalAxisValuesShown == 1)
				{
					if (i == horizontalMinorGrid / 2)
						horizontalMinorGridNames[i] = ((SA.StartFrequency + i * divisionSpan) / 1000000f).ToString();
				}
				else if (_horizontalAxisValuesShown == 3)
				{
					if (i == horizontalMinorGrid / 2 || i == 0 || i == horizontalMinorGrid)
						horizontalMinorGridNames[i] = ((SA.StartFrequency + i * divisionSpan) / 1000000f).ToString();
				}
			}
		}

		private Size getStringSize(string str, Font font)
		{
			return TextRenderer.MeasureText(str, font);
		}

		/// <summary>
		/// Picks the largest unit whose value is at least 1; e.g. 0.0042 gives "4ms" and 2.5e-7
		/// gives "250ns". Anything below a microsecond, including zero and negatives, falls to ns.
		/// </summary>
		private string getTimeString(float t)
		{
			if (t >= 1)
				return t.ToString("0.0", CultureInfo.InvariantCulture) + "s";
			else if (t < 1 && t >= 0.001)
				return Math.Round(t * 1000, 0) + "ms";
			else if (t < 0.001 && t >= 0.000001)
				return Math.Round(t * 1000000) + "μs";
			else
				return Math.Round(t * 1000000000) + "ns";
		}


		/// <summary>
		/// Updates blink state.
		/// </summary>
		private void setBlinkState()
		{
			// The phase flips only when this is called, so the real on/off durations are rounded
			// up to the next repaint after _blinkOnSeconds or _blinkOffSeconds has passed.
			DateTime currentTime = DateTime.Now;

			if (_blinkOn)
			{
				if ((currentTime - _lastBlinkChange).TotalSeconds >= _blinkOnSeconds)
				{
					_blinkOn = false;
					_lastBlinkChange = currentTime;
				}
			}
			else
			{
				if ((currentTime - _lastBlinkChange).TotalSeconds >= _blinkOffSeconds)
				{
					_blinkOn = true;
					_lastBlinkChange = currentTime;
				}
			}
		}
		protected override void OnPaint(PaintEventArgs pea)
		{
            try
            {
                var g = pea.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;


                #region -- Blinking criteria --

                // Blinking runs only while a property is in edit and typing has started; otherwise
                // _blinkOn is forced true so the value stays visible.
                if (_propertyInEdit != SAProperty.None && _editStart == true)
                    setBlinkState();
                else
                    _blinkOn = true;

                #endregion



                // With a device detected, the buffer's stored area is used so painting matches the
                // geometry the buffer was built for; otherwise the rectangle is recomputed.
                if (SA.IsDetected)
                    createSpectrumImage(g, _buffer.SpectrumArea, _resizing);
                else
                    createSpectrumImage(g, getSpectrumRectangle(), _resizing);
            }
			catch (Exception e) {
                // Exceptions are written to the console and swallowed, so one failed frame does
                // not stop later paints.
                Console.WriteLine("ONPAINT ERROR");
				Console.WriteLine(e);
            }
		}

		/// <summary>
		/// Temporal thread refreshing the double buffer on Idle and spectrum message.
		/// </summary>
		private void procUpdateSpectrumBuffer()
		{
			// Runs until the thread is ended; each pass is wrapped in try/catch so an error only
			// skips that pass.
			while (true)
			{
				try
				{

					// Recreating the buffer geometry and content
					if (_buffer == null)
					{
						// The buffer is created lazily on the first pass, sized to the current
						// spectrum rectangle.
						_buffer = new SpectrumBuffer();
						_buffer.reset(SA.spectrumPoints, getSpectrumRectangle(), false);
                    }
                    
					// Spectrum buffer refreshing
					if (SA.IsDetected)
					{
						// Holding WriteLock keeps the geometry check and updateBuffer together as
						// one step with respect to other users of the lock.
						lock (_buffer.WriteLock)
						{
							Rectangle _specRect = getSpectrumRectangle();

							bool invalidateLevelValues = false;
							// A changed rectangle (e.g. after a resize) marks the buffer not ready
							// and asks updateBuffer to invalidate its level values.
							if (_buffer.SpectrumArea != _specRect)
							{
								_buffer.IsReady = false;
								invalidateLevelValues = true;
							}



							updateBuffer(_specRect, invalidateLevelValues);
						}
					}
				}
				catch (Exception e)
				{
					log("Buffer REFRESH : " + e.Message.ToString() + "\r\n" + e.StackTrace);
				}

				// Refresh rate on buffering
				System.Threading.Thread.Sleep(_graphicsThreadTimeout);
            }
        }

        /// <summary>
        /// Temporal thread refreshing the draw on Idle and spectrum message.
        /// </summary>
        private void procDrawGraphics()
        {
            while (true)
            {
                try
                {
                    // Invoke blocks until Refresh has run on the UI thread, so redraws never
                    // overlap; exceptions, such as Invoke before the handle exists, are logged and
                    // the loop continues.
                    this.Invoke(new UpdateUIHandler(this.Refresh));
                }
                catch (Exception e)
                {
                    log(e.Message.ToString() + "\r\n" + e.StackTrace);
                }

                // Refresh rate on graphics
                System.Threading.Thread.Sleep(_graphicsThreadTimeout);
            }
        }

        #region Edit functions



        private void updatePropertyInEditState()
		{
			float newValue = -1;
			SA.log("Value in edit : " + _valueInEdit);
			try
			{
				// A failed parse, including an empty string or a lone "-", sets state 3 and
				// returns before any range check.
				newValue = float.Parse(_valueInEdit, CultureInfo.InvariantCulture);
			}
			catch
			{
				_propertyInEditState = 3; // neplatna hodnota
				return;
			}

			// The typed number is scaled by the integer value of SA.Unit and truncated; e.g. with
			// a unit value of 1000, 12.3456 gives 12345.
			int freq = (int)(newValue * (int)SA.Unit);

			switch (_propertyInEdit)
			{
				#region -- Markers --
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
					// For every marker except M1, a Delta marker with a parent takes the typed
					// value as an offset from the parent's X position before the span check.
					if (SAProperty.M1 != _propertyInEdit)
					{
						SA_Marker m = Markers[(int)_propertyInEdit - 1];
						if (m.Delta)
						{
							if (m.Parent.Type != Marker.None)
								freq += m.Parent.LocationOnSpectrum.X;
						}
					}

					if (freq < SA.StartFrequency || freq > SA.EndFrequency)
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}

					_propertyInEditState = 1;
					break;
				#endregion
				#region -- Marker power mode --
				case SAProperty.PMFreq:
					// In fixed-position mode the whole power band must fit, so the centre needs
					// half the bandwidth of margin from both edges; e.g. start 100000 with
					// bandwidth 20000 needs at least 110000.
					if (_powerMarkerMode == (int)PowerMarkerMode.FixedPosition)
					{
						if (freq < SA.StartFrequency + _powerMarkerBw / 2 || freq > SA.EndFrequency - _powerMarkerBw / 2)
						{
							_propertyInEditState = 3; // neplatna hodnota
							return;
						}
					}
					else
					{
						if (freq < SA.StartFrequency + 1000f || freq > SA.EndFrequency - 1000f)
						{
							_propertyInEditState = 3; // neplatna hodnota
							return;
						}
					}

					_propertyInEditState = 1;
					break;
				case SAProperty.PMBW:
					// Only fixed-position mode is checked; in other modes this case leaves
					// _propertyInEditState unchanged.
					if (_powerMarkerMode == (int)PowerMarkerMode.FixedPosition)
					{
						// Sub3/V2 accept bandwidths from the RBW up to the span; other families
						// need more than 1000, at most 17000000 and at most the span.
						if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
						{
							freq = (int)(newValue * (int)SA.Unit);
							if (freq > SA.Span || freq < SA.ResolutionBandwidth)
							{
								_propertyInEditState = 3; // neplatna hodnota
								return;
							}

							// State 2 means the bandwidth itself is valid, but the band around the
							// current marker frequency would pass an edge less its 1000 margin.
							if (_powerMarkerFreq - freq / 2 < SA.StartFrequency + 1000f
								|| _powerMarkerFreq + freq / 2 > SA.EndFrequency - 1000f)
							{
								_propertyInEditState = 2;
							}
							else
							{
								_propertyInEditState = 1;
							}
						}
						else
						{
							if (freq > SA.Span || freq > 17000000 || freq <= 1000)
							{
								_propertyInEditState = 3; // neplatna hodnota
								return;
							}

							if (_powerMarkerFreq - freq / 2 < SA.StartFrequency + 1000f
								|| _powerMarkerFreq + freq / 2 > SA.EndFrequency - 1000f)
							{
								_propertyInEditState = 2;
							}
							else
							{
								_propertyInEditState = 1;
							}
						}
					}
					break;
				#endregion
				#region -- Frequency properties check --
				case SAProperty.Center:
					// State 3 for a centre outside the hardware range less half the minimum span;
					// state 2 when the current span would not fit around it, e.g. centre 20e6 with
					// span 100e6 and minimum 0.
					if (freq < (SA.MinimalFrequency + SA.MinimumSpan / 2f) || freq > (SA.MaximumFrequency - SA.MinimumSpan / 2f))
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}

					if (freq - SA.Span / 2f < SA.MinimalFrequency || freq + SA.Span / 2f > SA.MaximumFrequency)
						_propertyInEditState = 2;
					else
						_propertyInEditState = 1;
					break;
				case SAProperty.Span:
					if (freq < SA.MinimumSpan || freq > (SA.MaximumFrequency - SA.MinimalFrequency))
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}

					// The new span is checked against the current centre; if half of it falls
					// outside the hardware limits the state is 2, not a rejection.
					if (SA.CenterFrequency - freq / 2 < SA.MinimalFrequency || SA.CenterFrequency + freq / 2 > SA.MaximumFrequency)
						_propertyInEditState = 2;
					else
						_propertyInEditState = 1;
					break;
				case SAProperty.Start:
					if (freq > SA.MaximumFrequency - SA.MinimumSpan || freq < SA.MinimalFrequency)
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}

					// State 2 when start plus the current span passes the current end, unless the
					// end is already at the hardware maximum.
					if ((freq + SA.Span > SA.EndFrequency) && SA.EndFrequency != SA.MaximumFrequency)
						_propertyInEditState = 2;

					else
						_propertyInEditState = 1;
					break;
				case SAProperty.Stop:
					if (freq > SA.MaximumFrequency || freq < (SA.MinimalFrequency + SA.MinimumSpan))
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}

					// Mirrors Start: state 2 when stop minus the span falls below the current
					// start, unless the start is already at the hardware minimum.
					if ((freq - SA.Span < SA.StartFrequency) && SA.StartFrequency != SA.MinimalFrequency)
						_propertyInEditState = 2;
					else
						_propertyInEditState = 1;

					break;
				#endregion
				#region -- Offset validation --
				case SAProperty.RefOffset:
					// Offset limits come from TelnoZa, with the SUB3 pair for Sub3 and V2 and
					// 0…OFFSET_MAX otherwise; the unscaled newValue is compared, not freq.
					int maxOffset = SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString() ? TelnoZa.OFFSET_MAX_SUB3 : TelnoZa.OFFSET_MAX;
					int minOffset = SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString() ? TelnoZa.OFFSET_MIN_SUB3 : 0;

					if (newValue > maxOffset || newValue < minOffset)
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}
					else
						_propertyInEditState = 1;
					break;
				case SAProperty.Attenuation:
					if (newValue > TelnoZa.ATTENUATION_MAX || newValue < TelnoZa.ATTENUATION_MIN)
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}
					else
						_propertyInEditState = 1;
					break;
				#endregion
				#region -- Level TTL --
				case SAProperty.MinLevel:
                    

					if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
					{
						// Rejects values below -20, values more than 20 above the current minimum,
						// and any case where the current maximum already exceeds the minimum by
						// more than 20.
						if (newValue < -20f || newValue > SA.MinimumLevel + 20 || SA.MaximumLevel > SA.MinimumLevel + 20)
						{
							_propertyInEditState = 3; // neplatna hodnota
							return;
						}
						else
							_propertyInEditState = 1;
					}
					else
					{
						if (newValue < -20f || newValue > SA.MinimumLevel + 20 || SA.MaximumLevel > SA.MinimumLevel + 20)
						{
							_propertyInEditState = 3; // neplatna hodnota
							return;
						}
						else
							_propertyInEditState = 1;
					}
					break;
				case SAProperty.MaxLevel:
					if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
					{
						// Rejects values more than 20 below the current maximum, values above 20,
						// and any case where the current levels are already less than 20 apart.
						if (newValue < SA.MaximumLevel - 20 || newValue > 20f
							|| SA.MaximumLevel - 20 < SA.MinimumLevel)
						{
							_propertyInEditState = 3; // neplatna hodnota
							return;
						}
						else
							_propertyInEditState = 1;
					}
					else
					{
						if (newValue < SA.MaximumLevel - 20 || newValue > 20f
							|| SA.MaximumLevel - 20 < SA.MinimumLevel)
						{
							_propertyInEditState = 3; // neplatna hodnota
							return;
						}
						else
							_propertyInEditState = 1;

					}
					break;
				#endregion
				#region -- Reference line check --
				case SAProperty.RefLineFreq:
					if (freq < SA.StartFrequency || freq > SA.EndFrequency)
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}
					else
						_propertyInEditState = 1;

					break;
				case SAProperty.RefLineLevel:
					// The allowed window ends at MaximumPower less the mask's maximum level
					// (truncated) and is as wide as the power range; e.g. 0, 10 and range 100 give
					// -110…-10.
					int max = (int)(SA.MaximumPower - SA.RefLine.MaskMaxLevel);
					if (newValue > max || newValue < max - (SA.MaximumPower - SA.MinimumPower))
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}
					else
						_propertyInEditState = 1;
					break;
				#endregion
				#region -- RF gain check --
				case SAProperty.Gain:
					if (newValue < TelnoZa.GAIN_MIN || newValue > TelnoZa.GAIN_MAX)
					{
						_propertyInEditState = 3; // neplatna hodnota
						return;
					}
					else
						_propertyInEditState = 1;

					break;
				#endregion
				default:
					// Properties not listed above get state 0.
					_propertyInEditState = 0;
					break;

			}
		}

		/// <summary>
		/// Changes unit in current property in edit runtime.
		/// </summary>
		public void changeValueInEditUnit(float multiplier)
		{
			try
			{
				// A value that fails to parse throws here, so revalidation is skipped and the
				// state is left as it was.
				float value = float.Parse(_valueInEdit, CultureInfo.InvariantCulture);
				updatePropertyInEditState();
			}
			catch
			{ }
		}

		/// <summary>
		/// Ověří, zda je mezi daty v okýnku nějaký maximální resp. minimální limit 
		/// </summary>
		/// <param name="upperValue">Pokud je true, ověřuje u daného parametru najvyšší možný limit, false naopak</param>
		private bool valueInEditAtMaxRange(bool upperValue)
		{
            // Returns true when the device value is already at its limit in the requested
            // direction. For MaxLevel or MinLevel with levels less than 20 apart, it also moves
            // that level by one in the same direction before returning true.
            if (upperValue)
            {
                if (PropertyInEdit == SAProperty.Center && SA.CenterFrequency == (SA.MaximumFrequency - SA.MinimumSpan / 2f))
                {
                    return true;
                }
                else if (PropertyInEdit == SAProperty.Start && SA.StartFrequency == SA.MaximumFrequency - SA.MinimumSpan)
                {
                    return true;
                }
                else if (PropertyInEdit == SAProperty.Stop && SA.EndFrequency == SA.MaximumFrequency)
                {
                    return true;
                }
                else if (PropertyInEdit == SAProperty.MaxLevel && SA.MaximumLevel - SA.MinimumLevel < 20)
                {
                    SA.MaximumLevel++;
                    return true;
                }
                else if (PropertyInEdit == SAProperty.MinLevel && SA.MaximumLevel - SA.MinimumLevel < 20)
                {
                    SA.MinimumLevel++;
                    return true;
                }
                else if ((PropertyInEdit == SAProperty.Span && SA.Span == SA.MaximumFrequency - SA.MinimalFrequency))
                {
                    return true;
                }
            }
            else
            {
                if (PropertyInEdit == SAProperty.Center && SA.CenterFrequency == (SA.MinimalFrequency + SA.MinimumSpan / 2f))
                {
                    return true;
                }
                else if (PropertyInEdit == SAProperty.Start && SA.StartFrequency == SA.MinimalFrequency)
                {
                    return true;
                }
                else if (PropertyInEdit == SAProperty.Stop && SA.EndFrequency == SA.MinimalFrequency + SA.MinimumSpan)
                {
                    return true;
                }
                else if (PropertyInEdit == SAProperty.MaxLevel && SA.MaximumLevel - SA.MinimumLevel < 20)
                {
                    SA.MaximumLevel--;
                    return true;
                }
                else if (PropertyInEdit == SAProperty.MinLevel && SA.MaximumLevel - SA.MinimumLevel < 20)
                {
                    SA.MinimumLevel--;
                    return true;
                }
                else if ((PropertyInEdit == SAProperty.Span && SA.Span == SA.MinimumSpan))
                {
                    return true;
                }
            }

            return false;
            
		}

		/// <summary>
		/// Changes the sign of the property currently in edit.
		/// </summary>
		/// <param name="forceSign"></param>
		public void changeValueInEditSign(string forceSign)
		{
			// A forced sign replaces any leading minus signs; if typing has not started, the old
			// digits are dropped, so only the sign remains.
			if (forceSign != null)
			{
				string value = _valueInEdit.TrimStart(new char[] { '-' });
				if (_editStart == false)
				{
					value = "";
					_editStart = true;
				}
				_valueInEdit = forceSign + value;
			}
			else
			{
				// Toggling before typing starts, or on empty text, begins a fresh entry of "-";
				// otherwise a leading minus is removed or added.
				if (_editStart == false || _valueInEdit == "")
				{
					_editStart = true; // kvůli smazání _valueInEdit pokud je out of range
					_valueInEdit = "-";
				}
				else if (_valueInEdit.Length > 0)
				{
					if (_valueInEdit[0] == '-')
						_valueInEdit = _valueInEdit.Substring(1, _valueInEdit.Length - 1);
					else
						_valueInEdit = "-" + _valueInEdit;
				}
				else
					_valueInEdit = "-";
			}

			// A lone "-" fails to parse, so right after a sign change the state can be 3 until
			// digits follow.
			updatePropertyInEditState();
		}

        private void gotoGoogleMaps()
        {
        }

        /// <summary>
        /// Increments/decrements the value in property which is currently in edit.
        /// </summary>
        public void incrementValueInEdit(int amount, bool allowOutOfRange)
		{
			float value = 0;

			try
			{

				value = float.Parse(_valueInEdit, CultureInfo.InvariantCulture);
			}
			catch
			{
				// value stays 0 when parsing fails, so the increment below starts from zero.
				this.PropertyInEdit = this._propertyInEdit; // Initialization of the right value (initially this allowed for the whole number textbox to change on 2 clicks (one click resetted the values via this exact code))
			}


			_editStart = true;
			// The increment works in scaled units; e.g. text "100.5" with a unit value of 1000
			// gives 100500, and amount 100 gives 100600 before getFreqString formats it back.
			int freq = (int)(value * (int)SA.Unit);

            // The sign of amount selects the upper or lower limit; at the limit nothing changes,
            // though level properties may already have been nudged by that check.
            if (valueInEditAtMaxRange(amount > 0))
                return;

			freq += amount;

			// Negative results are written only for offset and level properties; for the others
			// the previous text is kept.
			if (freq >= 0 || _propertyInEdit == SAProperty.RefOffset || _propertyInEdit == SAProperty.RefLineLevel || _propertyInEdit == SAProperty.MaxLevel || _propertyInEdit == SAProperty.MinLevel)
				_valueInEdit = SA.getFreqString(freq, false);
			// With allowOutOfRange the text changes but _propertyInEditState keeps its previous
			// value.
			if (!allowOutOfRange)
				updatePropertyInEditState();
		}


		/// <summary>
		/// Adds digit to the property currently in edit.
		/// </summary>
		/// <param name="digit"></param>
		public void addDigit(string digit)
		{
			// A second decimal point is ignored once typing has started.
			if (digit == "." && _editStart == true)
			{
				string[] floatNumberCheck = _valueInEdit.Split(new char[] { '.' });
				if (floatNumberCheck.Length > 1)
					return;
			}

			// The first keystroke replaces the displayed value but keeps its sign; e.g. "-45"
			// followed by 7 becomes "-7".
			if (_editStart == false || _valueInEdit == "")
			{
				_editStart = true;
				if (_valueInEdit != "")
				{
					float value = 0;

					value = float.Parse(_valueInEdit, CultureInfo.InvariantCulture);
					_valueInEdit = (value < 0 ? "-" : "") + digit;
				}
				else
				{
					_valueInEdit = digit;
				}
			}
			else
			{
				// Decimal places are capped by family and unit: Sub3 2 (MHz) or 5 (GHz), V2 1 or
				// 4, others 3 in GHz and none in other units. Digits before the point are capped
				// by INPUT_LENGTH[SA.FamilyId].
				if (SA.Family == SpectrumFamily.Sub3.ToString())
				{
					if (_valueInEdit.Contains("."))
					{
						if (SA.Unit == FrequencyUnit.MHz)
						{
							if (_valueInEdit.Split(new char[] { '.' })[1].Length < 2)
								_valueInEdit += digit;
						}
						else if (SA.Unit == FrequencyUnit.GHz)
						{
							if (_valueInEdit.Split(new char[] { '.' })[1].Length < 5)
								_valueInEdit += digit;
						}
					}
					else if ((_valueInEdit.ToString().Length) < SA_Display.INPUT_LENGTH[SA.FamilyId])
						_valueInEdit += digit;
				}
				else if (SA.Family == SpectrumFamily.V2.ToString())
				{
					if (_valueInEdit.Contains("."))
					{
						if (SA.Unit == FrequencyUnit.MHz)
						{
							if (_valueInEdit.Split(new char[] { '.' })[1].Length < 1)
								_valueInEdit += digit;
						}
						else if (SA.Unit == FrequencyUnit.GHz)
						{
							if (_valueInEdit.Split(new char[] { '.' })[1].Length < 4)
								_valueInEdit += digit;
						}
					}
					else if ((_valueInEdit.ToString().Length) < SA_Display.INPUT_LENGTH[SA.FamilyId])
						_valueInEdit += digit;
				}
				else
				{
					if (SA.Unit == FrequencyUnit.GHz)
					{

						if (_valueInEdit.Contains("."))
						{
							if ((_valueInEdit.Split(new char[] { '.' })[1]).Length < 3)
								_valueInEdit += digit;
						}
						else if ((_valueInEdit.ToString().Length) < SA_Display.INPUT_LENGTH[SA.FamilyId])
							_valueInEdit += digit;
					}
					else if (!_valueInEdit.Contains(".") && digit != "." && (_valueInEdit.ToString().Length) < SA_Display.INPUT_LENGTH[SA.FamilyId])
						_valueInEdit += digit;
				}
			}

			updatePropertyInEditState();
		}

		/// <summary>
		/// Removes a char from the property currently in edit.
		/// </summary>
		public void removeDigit()
		{
			if (_propertyInEdit == SAProperty.None)
				return;

			// Marker properties map to Markers[(int)property - 1]; for a marker whose type is not
			// FREQ, backspace does nothing.
			if ((int)_propertyInEdit >= 1 && (int)_propertyInEdit <= 1 + this.Markers.Count - 1 && this.Markers[(int)_propertyInEdit - 1].Type != Marker.FREQ)
				return;

			string newValue = _valueInEdit.ToString();
			_editStart = true;

			// Removes the last character; a single character leaves an empty string, which then
			// fails to parse and gives state 3.
			if (newValue.Length > 1)
				newValue = newValue.Substring(0, newValue.Length - 1);
			else
				newValue = "";

			_valueInEdit = newValue;
			updatePropertyInEditState();
		}

        #endregion
	}
}
