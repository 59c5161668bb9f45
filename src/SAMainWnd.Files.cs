/*
 * Arranges the right-hand control panel as menus open and close, handles title-bar double clicks,
 * edits values with the mouse wheel and slider, saves and loads curve files, exports images, and
 * switches between realtime and imported (offline) modes. Most data passes through the shared SA
 * object: loadScc feeds files into SA.importFromFile, saveScc reads either SA's live point arrays
 * or its imported files, and each mode change resets markers and GUI state on _spectrumPanel.
 * Image export splits work between two background threads and a modal progress dialog, which share
 * _imageSaveProgressDialog, _bitmapImage and _metafileImage. Slider editing runs a background
 * thread that reads _sliderDirection, which the slider mouse handlers keep writing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using SpectrumAnalyzerControl;
using System.Resources;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace SpectrumAnalyzerControl
{
    public partial class SAMainWnd : System.Windows.Forms.Form
    {
        #region level 3 menu gui state manegment

        //will force level 2 menus to rearrange position
        private void manageResize()
        {
            // The panel width is a multiple of pNumpadSliderControl.Width: one column with nothing
            // open, two with only a level 2 menu, three with level 2 plus level 3 (or the marker
            // menu), and numpad plus one column when the numpad shows. For example, with client
            // width 1280 and column width 100, the three-column case gives a spectrum width of
            // 1280-300-10-15=955, a panel X of 965 and a panel width of 305.
            int borderSize = 10;
            bool anyLevel2MenuVisible = false;
            bool anyLevel3MenuVisible = false;
            bool forceDoubleMenu = false;
            bool traceMenuVisible = false;
            //check if any of menu level 2 buttons is on
            foreach (Panel panel in _level2Menu)
            {
                if (panel.Visible)
                {
                    anyLevel2MenuVisible = true;
                    // Both paths break, so only the first visible level 2 panel is examined, and
                    // its index alone decides forceDoubleMenu and traceMenuVisible. Any later
                    // visible panels are ignored.
                    if (Array.IndexOf(_level2Menu, panel) == MARKER_ID) forceDoubleMenu = true;
                    if (Array.IndexOf(_level2Menu, panel) == TRACE_ID)
                    {
                        traceMenuVisible = true;
                        break;
                    }
                    break;
                }               
            }

            //check if any of menu level 3 buttons is on
            foreach (Panel[] panel in _level3Menu)
            {
                // Rows and entries of the jagged _level3Menu may be null and are skipped. Any
                // visible entry sets the flag, and the scan does not stop early.
                if (panel != null)
                {
                    foreach (Panel subPanel in panel)
                    {
                        if (subPanel != null)
                        {
                            if (subPanel.Visible)
                            {
                                anyLevel3MenuVisible = true;
                              
                            }
                        }
                    }
                }
            }

            //remove controls
            List<Control> controlsBackup = new List<Control>();
            // Snapshot of the children that are visible now, so that only these are shown again
            // after the resize. Children that were hidden before stay hidden.
            foreach (Control control in _controlPanel.Controls)
            {
                if (control.Visible)
                {
                    controlsBackup.Add(control);
                }
            }

            // Branch order matters: the numpad test comes first. forceDoubleMenu can only be true
            // when a level 2 panel is visible, so the marker menu without a level 3 menu falls
            // through to the three-column branch below.
            if (pNumPad.Visible || (forceDoubleMenu && anyLevel3MenuVisible))
            {
                // The panel and its children are hidden while location and width change, then made
                // visible again. This happens only after all three layout values are set.
                _controlPanel.Visible = false;
                foreach (Control control in controlsBackup)
                {
                    control.Visible = false;
                }
                _spectrumPanel.Width = this.ClientRectangle.Width - pNumPad.Width - pNumpadSliderControl.Width - borderSize - 15;
                _controlPanel.Location = new Point(this.ClientRectangle.Width - pNumpadSliderControl.Width - pNumPad.Width - 15, _controlPanel.Location.Y);
                _controlPanel.Width = pNumpadSliderControl.Width + pNumPad.Width + borderSize / 2;
             
                _controlPanel.Visible = true;
                foreach (Control control in controlsBackup)
                {
                    control.Visible = true;
                }
            }
            else if ((anyLevel2MenuVisible && anyLevel3MenuVisible) || forceDoubleMenu)
            {
                _controlPanel.Visible = false;
                foreach (Control control in controlsBackup)
                {
                    control.Visible = false;
                }
                _spectrumPanel.Width = this.ClientRectangle.Width - pNumpadSliderControl.Width * 3 - borderSize - 15;
                _controlPanel.Location = new Point(this.ClientRectangle.Width - pNumpadSliderControl.Width * 3 - 15, _controlPanel.Location.Y);
                _controlPanel.Width = pNumpadSliderControl.Width * 3 + borderSize / 2;
              
                _controlPanel.Visible = true;
                foreach (Control control in controlsBackup)
                {
                    control.Visible = true;
                }
            }
            else if (anyLevel2MenuVisible && !anyLevel3MenuVisible)
            {
                _controlPanel.Visible = false;
                // This branch hides every child of the panel, but the loop below re-shows only the
                // children saved in controlsBackup.
                foreach (Control control in _controlPanel.Controls)
                {
                    control.Visible = false;
                }
                _spectrumPanel.Width = this.ClientRectangle.Width - pNumpadSliderControl.Width * 2 - borderSize - 15;
                _controlPanel.Location = new Point(this.ClientRectangle.Width - pNumpadSliderControl.Width * 2 - 15, _controlPanel.Location.Y);
                _controlPanel.Width = pNumpadSliderControl.Width * 2 + borderSize / 2;
              
                _controlPanel.Visible = true;
                foreach (Control control in controlsBackup)
                {
                    control.Visible = true;
                }
            }
            else if (!anyLevel2MenuVisible && !anyLevel3MenuVisible && !slider1.Visible && !pNumPad.Visible)
            {
                // Runs only when no menu, slider or numpad is visible. If slider1 is visible with
                // no menus open, none of the four branches matches and the layout is left
                // unchanged.
                _controlPanel.Visible = false;
                foreach (Control control in controlsBackup)
                {
                    control.Visible = false;
                }
                _spectrumPanel.Width = this.ClientRectangle.Width - pNumpadSliderControl.Width  - borderSize - 15;
                _controlPanel.Location = new Point(this.ClientRectangle.Width - pNumpadSliderControl.Width - 15, _controlPanel.Location.Y);
                _controlPanel.Width = pNumpadSliderControl.Width + borderSize / 2;

                _controlPanel.Visible = true;
                foreach (Control control in controlsBackup)
                {
                    control.Visible = true;
                }
            }
            //if we are on the sweep page, turn off the starttime and endtime button
            if (traceMenuVisible == true)
            {
                // Disables the first three children of the sweep panel under the trace menu, so
                // the order of those controls in its Controls collection matters.
                _level3Menu[TRACE_ID][SWEEP_ID].Controls[0].Enabled = false;
                _level3Menu[TRACE_ID][SWEEP_ID].Controls[1].Enabled = false;
                _level3Menu[TRACE_ID][SWEEP_ID].Controls[2].Enabled = false;
                timeOfLastActivity = DateTime.Now;
                // A System.Timers.Timer without a SynchronizingObject raises Elapsed on a
                // thread-pool thread every 800 ms, not on the UI thread. Every call that finds the
                // trace menu visible creates and starts another such timer.
                System.Timers.Timer idleTimer = new System.Timers.Timer();
                idleTimer.Interval = 800;
                idleTimer.Elapsed += new System.Timers.ElapsedEventHandler(idleTimer_Tick);
                idleTimer.Start();
                timeOfLastActivity = DateTime.Now;
            }


            // Requests a repaint of the form after the panel geometry has changed.
            this.Invalidate();
            
        }

        /// <summary>
        /// wndProc overridden get double clicked titlebar event and toggle the minimize size
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            try
            {
                //if we receive a titlebar double click
                if (m.Msg == 0xA3)
                {
                    // Acts as a toggle: a Normal window is maximized, and any other state is
                    // restored to Normal.
                    if (this.WindowState == FormWindowState.Normal)
                    {
                     
                        this.WindowState = FormWindowState.Maximized;
                    }
                    else
                    {
                        // Before restoring, the minimum height is raised to 899 when the window is
                        // taller than 720, so the restored window stays at least that tall. It is
                        // then reset to 1024x720 so the user can still shrink it. Returning skips
                        // base.WndProc, which suppresses the default double-click handling.
                        this.MinimumSize = new Size(1024, (this.Height > 720 ? 899 : 720));
                        this.WindowState = FormWindowState.Normal;
                        this.MinimumSize = new Size(1024, 720);
                    }

                    return;
                }
                else if (m.Msg == 0x0112 && (m.WParam.ToInt64() == 0xF010 || m.WParam.ToInt64() == 0xF120))
                {
                    // For this message code, with either of the two parameter values, the code
                    // does the same restore, and the message is also not passed on to
                    // base.WndProc.
                    this.MinimumSize = new Size(1024, (this.Height > 720 ? 899 : 720));
                    this.WindowState = FormWindowState.Normal;
                    this.MinimumSize = new Size(1024, 720);
                    return;
                }
            }
            catch (Exception exc)
            {
                // Exceptions are only written to the console, and the message then falls through
                // to base.WndProc for default handling.
                Console.Write("Exception" + exc);
            }
            base.WndProc(ref m);
        }

       
        /// <summary>
        /// shows op or hod the nuumpad panel in the gui for value input
        /// </summary>
        /// <param name="on"></param>
        private void setValueInput(bool on)
        {
            // Only toggles visibility. The column layout in manageResize depends on
            // pNumPad.Visible, so it has to run afterwards for the panel widths to follow.
            pNumPad.Visible = on;
         
        }
        #endregion
        #region mouse wheel
        /// <summary>
        /// mouse wheel event for wheel changes of values
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SAMainWnd_MouseWheel(object sender, MouseEventArgs e)
        {
            // The delta is reduced to a direction of -1, 0 or +1, so a large delta (several
            // notches at once) still gives a single step.
            int direction = 0;
            if (e.Delta != 0)
            {
                if (e.Delta > 0)
                {
                    direction = 1;
                }
                else
                {
                    direction = -1;
                }
            }
            try
            {
                // While a property is being edited, the wheel changes its value. Otherwise, in
                // imported mode, the wheel steps through the imported files.
                if (_spectrumPanel.PropertyInEdit != SAProperty.None)
                {
                    if (_spectrumPanel.PropertyInEdit == SAProperty.Span)
                    {
                        // Span steps are one twentieth of the current span, with the sign
                        // reversed. With Span 1,000,000 and the wheel rolled up, the call receives
                        // -50,000.
                        _spectrumPanel.incrementValueInEdit(direction * -1*(int)(SA.Span / 20f), true);
                    }
                    else if (_spectrumPanel.PropertyInEdit == SAProperty.RefOffset ||
                        _spectrumPanel.PropertyInEdit == SAProperty.RefLineLevel)
                    {
                        // Reference offset and reference line step by one SA.Unit with the flag
                        // true. The max and min level branch below uses the same step with the
                        // flag false.
                        _spectrumPanel.incrementValueInEdit(direction * (int)SA.Unit, true);
                    }
                    else if (_spectrumPanel.PropertyInEdit == SAProperty.MaxLevel ||
                        _spectrumPanel.PropertyInEdit == SAProperty.MinLevel)
                    {
                        _spectrumPanel.incrementValueInEdit(direction * (int)SA.Unit, false);
                    }
                    else if (_spectrumPanel.PropertyInEdit == SAProperty.PMFreq ||
                        _spectrumPanel.PropertyInEdit == SAProperty.PMBW)
                    {
                        // Frequency and bandwidth values for PM move by a fixed 2000 per wheel
                        // step.
                        _spectrumPanel.incrementValueInEdit(direction * 2000, true);
                    }
                    else if (_spectrumPanel.PropertyInEdit == SAProperty.Attenuation)
                    {
                        _spectrumPanel.incrementValueInEdit(direction, false);
                    }
					else
					{
						// Any other property steps by one twentieth of the span without the sign
						// reversal used for Span.
						_spectrumPanel.incrementValueInEdit(direction * (int)(SA.Span / 20f), true);
					}

                    // Every wheel step is applied at once instead of waiting for confirmation.
                    _spectrumPanel.applyValueInEdit();
                }
                else if (SA.ImportedMode)
                {
                    // The direction is passed as the file step. Markers are then reloaded from the
                    // new active file before the labels are refreshed. Invoke called on the UI
                    // thread runs the delegate synchronously.
                    SA.changeActiveFile(direction);
					markerFromScc();
					this.Invoke(new MethodInvoker(() =>
					{
						setImportInfo();
					}));
                }
            }
            catch
            {
            }
        }
        #endregion
        #region button and key events
        /// <summary>
        /// backspace button event for canceling the value inputs
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_back_space_MouseClick(object sender, MouseEventArgs e)
        {
            // With the numpad open, the last typed digit is removed. With only the slider open,
            // the current value is applied instead. Otherwise nothing happens.
            if (pNumPad.Visible)
            {
                _spectrumPanel.removeDigit();
            }
            else if (slider1.Visible)
            {
                _spectrumPanel.applyValueInEdit();
            }
        }

       
       
        /// <summary>
        /// starts the GPS import dialog
        /// </summary>
        private void importGPS()
        {
            // Shows the GPS import dialog modally with SA and a null second argument, and ignores
            // its result.
            SM_GPS_Impot gps = new SM_GPS_Impot(this.SA, null);
            gps.ShowDialog();
       
        }
        #endregion

        #region cvs scc file saving
        /// <summary>
        /// scc and cvs file save
        /// </summary>
        private void saveScc()
        {
            // A single timestamp is used so that both name variants carry the same time.
            DateTime now = DateTime.Now;
            String suggestedFileName = AppRes.DevicePreffix + "_" + now.ToString("yyyy_MM_dd_HH_mm_ss");
            // When an overlay is active, the suggested file name marks the file as an overlay
            // max-hold save.
            if (SA.Overlay != null)
            {
                suggestedFileName = AppRes.DevicePreffix + "_Overlay_Max_Hold_" + now.ToString("yyyy_MM_dd_HH_mm_ss");
            }
            // The default folder is an AppName folder under the user's Documents. A non-empty
            // LastFilePath from the settings takes its place.
            String suggestedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" + AppRes.AppName;
            if (SimpleSettings.AppSettings.LastFilePath != "")
            {
                suggestedPath = SimpleSettings.AppSettings.LastFilePath;
            }
            String savePath = suggestedPath + @"\" + suggestedFileName;
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.FileName = suggestedFileName;
            saveDialog.InitialDirectory = suggestedPath;
            saveDialog.Filter = AppRes.DeviceName + " Curve(*.scc)|*.scc|Comma separated doc(*.csv)|*.csv";
            saveDialog.FilterIndex = 0;
            DialogResult result = saveDialog.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            // After OK, the dialog's full path replaces the composed default path.
            savePath = saveDialog.FileName;

            // NaN means "not set" for the marker and PM values handed to writeSccFile. The marker
            // frequency is the X of the first marker's location, and only when that marker's Type
            // is not None.
            float markerFrequency = float.NaN;
            float pm_Frequency = float.NaN;
            float pm_Bw = float.NaN;
            if (_spectrumPanel.Markers[0].Type != Marker.None)
            {
                markerFrequency = _spectrumPanel.Markers[0].LocationOnSpectrum.X;
            }
            if (_spectrumPanel.PM)
            {
                pm_Frequency = _spectrumPanel.PMFreq;
                pm_Bw = _spectrumPanel.PMBw;
            }
            // The format is chosen with Contains(".csv") on the full path, so a path with ".csv"
            // anywhere goes to a CSV branch. Every other path is written by writeSccFile.
            if (saveDialog.FileName.Contains(".csv") && SA.ImportedMode)
            {
				// The first line "sep=," names the separator for spreadsheet programs. The header
				// row then has three label columns followed by one column per point X divided by
				// 1000; for example, X 2400000 becomes "2400.000". The invariant culture keeps the
				// decimal point from clashing with the comma separator.
				StringBuilder sb = new StringBuilder();
				String seperator = ",";
                sb.Append($"\"sep={seperator}\"");
				sb.Append("\r\n" + "file name" + seperator + "time" + seperator + "trace");
				// The frequency columns come from the first imported file only, so every data row
				// is aligned to its points.
				for (int i = 0; i < SA.ImportedFiles[0].Points.Length; i++)
                {
                    if (SA.Family == SpectrumFamily.Sub3.ToString())
                    {
                        sb.Append(seperator + ((SA.ImportedFiles[0].Points[i].X) / 1000f).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(seperator + ((SA.ImportedFiles[0].Points[i].X) / 1000f).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    Console.WriteLine(SA.ImportedFiles[0].Points[SA.ImportedFiles[0].Points.Length-1].X);
                }
                Console.WriteLine(SA.ImportedFiles[0].Points[SA.ImportedFiles[0].Points.Length-1].X);
                sb.Append("\r\n");
                int n = 1;
                foreach (SCC_IMPORT s in SA.ImportedFiles)
                {
                    //some spectrum data are corrupted with wrong starting freq, it causes some error in csv exports, now next 3 lines discards corrupted
                    //spectrum data at CSV exporting
                    if(s.Points[0].X == SA.ImportedFiles[0].Points[0].X && s.Points.Length == SA.ImportedFiles[0].Points.Length)
                    { 
                    // Each kept file gives a row with its quoted name, quoted time and trace
                    // label, followed by its Y values plus SA.RefOffset. With Y -80 and RefOffset
                    // 5, the cell holds -75.
                    sb.Append("\"" + s.FileName + "\"" + seperator);
                    sb.Append("\"" + s.SccTime.ToString() + "\"" + seperator);
                    // HoldMode decides the rows. None writes a normal row, MaxHold only a maxhold
                    // row, and MinHold just the name, time and an empty trace. MinMaxHold writes
                    // three lines, and the extra lines start with two blank columns.
                    if (SA.HoldMode == ValueHoldMode.None)
                    {
                        sb.Append("\"normal\"");
                        for (int i = 0; i < s.Points.Length; i++)
                        {
                            sb.Append(seperator + (s.Points[i].Y+SA.RefOffset));
                        }
                    }
                    else if (SA.HoldMode == ValueHoldMode.MaxHold)
                    {
                        sb.Append("\"maxhold\"");
                        for (int i = 0; i < s.MaxHoldPoints.Length; i++)
                        {
                            sb.Append(seperator + (s.MaxHoldPoints[i].Y+SA.RefOffset));
                        }
                    }
                    else if (SA.HoldMode == ValueHoldMode.MinHold)
                    {
                    }
                    else if (SA.HoldMode == ValueHoldMode.MinMaxHold)
                    {
                        sb.Append("\"normal\"");
                        for (int i = 0; i < s.Points.Length; i++)
                        {
                            sb.Append(seperator + (s.Points[i].Y + SA.RefOffset));
                        }
                        sb.Append("\r\n");
                        sb.Append(" " + seperator + " " + seperator + "maxhold");
                        for (int i = 0; i < s.MaxHoldPoints.Length; i++)
                        {
                            sb.Append(seperator + (s.MaxHoldPoints[i].Y + SA.RefOffset));
                        }
                        sb.Append("\r\n");
                        sb.Append(" " + seperator + " " + seperator + "minhold");
                        for (int i = 0; i < s.MinHoldPoints.Length; i++)
                        {
                            sb.Append(seperator + (s.MinHoldPoints[i].Y + SA.RefOffset));
                        }
                    }
                    sb.Append("\r\n");
                    }
                    else
                    {
                        // A skipped file is only reported on the console, so the CSV silently has
                        // fewer rows than there are imports.
                        Console.WriteLine("DISCARDING : " + s.FileName+ " FROM CSV!");
                    }
                    n++;
                }
                // WriteAllText creates or overwrites the file in one step with the whole built
                // text.
                File.WriteAllText(savePath, sb.ToString());
            }
            else if (saveDialog.FileName.Contains(".csv"))
            {

                // Live CSV export: the header's first column is left blank, and a single block for
                // the current trace is stamped with the present time.
                var sb = new StringBuilder();
                string seperator = ",";
                sb.Append($"\"sep={seperator}\"");
                sb.Append("\r\n" + "  " + seperator + "time" + seperator + "trace");
                for (int i = 0; i < SA.spectrumPoints.Length; i++)
                {
                    // When the last point's X differs from SA.EndFrequency, it is overwritten with
                    // that value cast to int. This writes into SA.spectrumPoints itself, before
                    // the header is built.
                    if (SA.EndFrequency != SA.spectrumPoints[SA.spectrumPoints.Length-1].X)
                    {
                        SA.spectrumPoints[SA.spectrumPoints.Length - 1].X = (int)SA.EndFrequency;
                    }
                  
                    // The Sub3 family gets three decimals and other families two; for example, X
                    // 2400500 gives "2400.500" or "2400.50".
                    if (SA.Family == SpectrumFamily.Sub3.ToString())
                    {
                        sb.Append(seperator + ((SA.spectrumPoints[i].X) / 1000f).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(seperator + ((SA.spectrumPoints[i].X) / 1000f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    

                }
                Console.WriteLine(SA.spectrumPoints[SA.spectrumPoints.Length-1].X);
                sb.Append("\r\n");
                DateTime now1 = DateTime.Now;
                sb.Append("\"  \"" + seperator);
                sb.Append("\"" + now1.ToString() + "\"" + seperator);
                // Unlike the imported export, the live Y values are written without SA.RefOffset.
                // MaxHold and MinHold each write a normal row plus their own hold row.
                if (SA.HoldMode == ValueHoldMode.None)
                {
                    sb.Append("\"normal\"");
                    for (int i = 0; i < SA.spectrumPoints.Length; i++)
                    {
                        sb.Append(seperator + SA.spectrumPoints[i].Y);
                    }
                }
                else if (SA.HoldMode == ValueHoldMode.MaxHold)
                {
                    sb.Append("\"normal\"");
                    for (int i = 0; i < SA.spectrumPoints.Length; i++)
                    {
                        sb.Append(seperator + SA.spectrumPoints[i].Y);
                    }
                    sb.Append("\r\n");
                    sb.Append(" " + seperator + " " + seperator + "maxhold");
                    for (int i = 0; i < SA.maxHoldSpectrumPoints.Length; i++)
                    {
                        sb.Append(seperator + SA.maxHoldSpectrumPoints[i].Y);
                    }
                }
                else if (SA.HoldMode == ValueHoldMode.MinHold)
                {
                    sb.Append("\"normal\"");
                    for (int i = 0; i < SA.spectrumPoints.Length; i++)
                    {
                        sb.Append(seperator + SA.spectrumPoints[i].Y);
                    }
                    sb.Append("\r\n");
                    sb.Append(" " + seperator + " " + seperator + "minhold");
                    for (int i = 0; i < SA.minHoldSpectrumPoints.Length; i++)
                    {
                        sb.Append(seperator + SA.minHoldSpectrumPoints[i].Y);
                    }
                }
                else if (SA.HoldMode == ValueHoldMode.MinMaxHold)
                {
                    sb.Append("\"normal\"");
                    for (int i = 0; i < SA.spectrumPoints.Length; i++)
                    {
                        sb.Append(seperator + SA.spectrumPoints[i].Y);
                    }
                    sb.Append("\r\n");
                    sb.Append(" " + seperator + " " + seperator + "maxhold");
                    for (int i = 0; i < SA.maxHoldSpectrumPoints.Length; i++)
                    {
                        sb.Append(seperator + SA.maxHoldSpectrumPoints[i].Y);
                    }
                    sb.Append("\r\n");
                    sb.Append(" " + seperator + " " + seperator + "minhold");
                    for (int i = 0; i < SA.minHoldSpectrumPoints.Length; i++)
                    {
                        sb.Append(seperator + SA.minHoldSpectrumPoints[i].Y);
                    }
                }
                sb.Append("\r\n");
                File.WriteAllText(savePath, sb.ToString());
            }
            else
            {
                // Scc saves pass the marker and PM values. A false result shows an error box. The
                // CSV branches have no such check, so exceptions from WriteAllText reach the
                // caller.
                if (!SA.writeSccFile(savePath, markerFrequency, pm_Frequency, pm_Bw))
                {
                    MessageBox.Show("Failed to save " + AppRes.DeviceName + " curve file.", "File Save Error", MessageBoxButtons.OK,
                   MessageBoxIcon.Error);
                }
            }
        }
        #endregion
        #region scc and csv file importing

        /// <summary>
        /// imports scc file. Data is saved to arrays in 2 modes
        /// </summary>
        private void importScc()
        {
            // The keep-or-clear question is asked only when imports already exist, and answering
            // No marks them for clearing.
            bool clearExisting = false;

            if (SA.TotalImportCount > 0)
            {
                if (MessageBox.Show("Do you want to keep existing imported files, for this session?", "Clear Imported Files?",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.No)
                {
                    clearExisting = true;
                }
            }
            OpenFileDialog openDialog = new OpenFileDialog();
            openDialog.InitialDirectory = SimpleSettings.AppSettings.LastImportDir;
            openDialog.Multiselect = true;
            openDialog.Filter = AppRes.DeviceName + " Curve(*.scc)|*.scc|" + AppRes.DeviceName + " Curve Recording(*.rsc)|*.rsc";
            DialogResult result = openDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                bool first = true;
                // Clearing happens only after files were picked, so cancelling the dialog keeps
                // existing imports even after answering No.
                if (openDialog.FileNames.Length > 0 && clearExisting)
                {
                    SA.clearImports();
                }
                foreach (String s in openDialog.FileNames)
                {
                    // first is true for the first file only, so loadScc stores the import folder
                    // and resets the GUI once per batch.
                    loadScc(s, first);

                    first = false;
                }
                // Geotagging runs once after the whole batch with a zero time offset.
                SA.geotagImports(new TimeSpan(0, 0, 0));
                if (SA.Overlay != null)
                {
                    // An active overlay is recomputed with its current type so that it includes
                    // the new files.
                    SA.calculateOverlay(SA.Overlay.Type);
                }
                if (openDialog.FileNames.Length == 1)
                {
                    // The argument is the distance from ActiveImportId to the last index; with 5
                    // files and active id 1 it is 3.
                    SA.changeActiveFile(SA.ImportedFiles.Count - SA.ActiveImportId - 1);
                    setImportInfo();
                }
            }
        }
        #endregion
       
        #region save image
        private void procWaitImageGet()
        {
            // After one second, this loop polls OverlayDrawProgress every 500 ms and pushes it
            // into the dialog through Invoke. It ends when saveImage sets the dialog field to null
            // after the dialog closes.
            Thread.Sleep(1000);
            if (_imageSaveProgressDialog == null)
            {
                return;
            }
            while (true)
            {
                try
                {
                    if (_imageSaveProgressDialog == null)
                    {
                        break;
                    }
                    this.Invoke(new MethodInvoker(() =>
                    {
                        try
                        {
                            // The UI thread reads the field again here. If it has become null or
                            // the dialog is disposed, the exception is swallowed and polling
                            // continues.
                            _imageSaveProgressDialog.setProgress(this._spectrumPanel.OverlayDrawProgress);
                        }
                        catch
                        {
                        }
                    }));
                    Thread.Sleep(500);
                }
                catch
                {
                }
            }
        }
        private void procImageGet()
        {
            Thread.Sleep(1000);
            // Location values stay NaN in live mode or when no import is active, and are passed on
            // that way to the image renderer.
            double lat = double.NaN;
            double lon = double.NaN;
            double alt = double.NaN;
            if(SA.ImportedMode && SA.ActiveImport != null)
            {
                lat = SA.ActiveImport.Latitude;
                lon = SA.ActiveImport.Longitude;
                alt = SA.ActiveImport.Altitude;
            }
            // Both images are rendered on this background thread with the same time text.
            // saveImage checks both fields for null after the dialog closes.
            _bitmapImage = this._spectrumPanel.getSpectrumImageForFile(_imageTime.ToString(TelnoZa.FORMAT_DATE_TIME),lat,lon,alt);
            _metafileImage = this._spectrumPanel.getSpectrumImageStream(_imageTime.ToString(TelnoZa.FORMAT_DATE_TIME));
            this.Invoke(new MethodInvoker(() =>
             {
                 if (_imageSaveProgressDialog != null)
                 {
                     try
                     {
                         // Sets the bar to PointsCount+1, the same maximum the dialog was created
                         // with in saveImage.
                         _imageSaveProgressDialog.setProgress(((int)SA.PointsCount)+1);
                     }
                     catch
                     {
                     }
                 }
             }));
        }

        /// <summary>
        /// image save to jpg or emf files
        /// </summary>
        private void saveImage()
        {
            // Imported mode stamps the image with the imported file's time instead of the present
            // time.
            _imageTime = DateTime.Now;
            if (SA.ImportedMode)
            {
                _imageTime = SA.ImportedTime;
            }
            // Cleared first, so images left over from an earlier save cannot pass the null check
            // below.
            _bitmapImage = null;
            _metafileImage = null;
            _imageSaveProgressDialog = new SAProgressBar((int)SA.PointsCount + 1);
            _imageSaveProgressDialog.TopLevel = true;
            _imageSaveProgressDialog.StartPosition = FormStartPosition.CenterParent;
            _imageSaveProgressDialog.BringToFront();

            // Both threads are background threads, so neither keeps the process alive. They share
            // the fields set just above.
            _progressThread = new Thread(new ThreadStart(procWaitImageGet));
            _progressThread.IsBackground = true;
            _progressThread.Start();

            _imageSaveThread = new Thread(new ThreadStart(procImageGet));
            _imageSaveThread.IsBackground = true;
            _imageSaveThread.Start();
         
            // Pending window messages are processed before ShowDialog blocks this thread until the
            // dialog closes.
            Application.DoEvents();
            if (_imageSaveProgressDialog.ShowDialog()==DialogResult.Cancel)
            {
                try
                {
                    // On Cancel, both threads are aborted and any exception from Abort is ignored.
                    // The images are discarded, so the null check below reports a failure.
                    _imageSaveThread.Abort();
                }
                catch { }
                try
                {
                    _progressThread.Abort();
                }
                catch { }
                
                _imageSaveThread = null;
                _bitmapImage = null;
                _metafileImage = null;
                Thread.Sleep(100);
            }
            // Setting the field to null after Dispose is what ends the polling loop in
            // procWaitImageGet.
            _imageSaveProgressDialog.Dispose();
            _imageSaveProgressDialog = null;
            
            // A missing image, whether from cancelling or from rendering not having finished,
            // stops the save with an error box.
            if (_bitmapImage == null || _metafileImage == null)
            {
                MessageBox.Show("Failed to create spectrum image!", "Image Save Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }
            String suggestedFileName = AppRes.DevicePreffix + "_Image_" + _imageTime.ToString("yyyy_MM_dd_HH_mm_ss");
          
            String suggestedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" + AppRes.AppName;
            
            if (SimpleSettings.AppSettings.LastFilePath != "")
            {
                suggestedPath = SimpleSettings.AppSettings.LastFilePath;
            }
            String savePath = suggestedPath + @"\" + suggestedFileName;
            
            // QuickSave skips the dialog and always writes a .jpg at the suggested path.
            if (!SimpleSettings.AppSettings.QuickSave)
            {
                SaveFileDialog saveDialog = new SaveFileDialog();
                saveDialog.FileName = suggestedFileName;
                saveDialog.InitialDirectory = suggestedPath;
                saveDialog.Filter = "Jpg Image|*.jpg|Metafile(*.emf)|*.emf";
                saveDialog.FilterIndex = 0;
                DialogResult result = saveDialog.ShowDialog();
                if (result != DialogResult.OK)
                {
                    
                    return;
                }
                savePath = saveDialog.FileName;
            }
            else
            {
                savePath += ".jpg";
            }
            FileStream fileStream = null;
            try
            {
                // Only the last four characters are compared, ignoring case, so "a.JPG" is saved
                // as JPEG. Any other ending is written as the metafile stream.
                if (savePath.Substring(savePath.Length - 4, 4).ToLower() == ".jpg")
                {
                    fileStream = new FileStream(savePath, FileMode.Create);
                    _bitmapImage.Save(fileStream, ImageFormat.Jpeg);
                    fileStream.Close();
                }
                else
                {
                    fileStream = new FileStream(savePath, FileMode.Create);
                    _metafileImage.WriteTo(fileStream);
                    fileStream.Close();
                }
                // The folder is remembered only after a save made through the dialog.
                if (!SimpleSettings.AppSettings.QuickSave)
                {
                    SimpleSettings.AppSettings.LastFilePath = new FileInfo(savePath).DirectoryName;
                    SimpleSettings.AppSettings.Save();
                }
            }
            catch (Exception exception)
            {
                // After a failure the stream is closed and LastFilePath is cleared. The next save
                // then suggests the Documents folder again.
                if(fileStream != null)
                {
                    fileStream.Close();
                }
                MessageBox.Show("Failed to save spectrum image!\r\nError : " +  exception.Message.ToString(), "Image Save Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                SimpleSettings.AppSettings.LastFilePath = "";
                SimpleSettings.AppSettings.Save();
            }
            // Both images are released once the file is written.
            _bitmapImage = null;
            _metafileImage = null;
            return;
        }
        #endregion
        #region load scc file
        /// <summary>
        /// loads scc files to arrays
        /// </summary>
        /// <param name="file"></param>
        /// <param name="init">true/false. flag if its first file loaded in import session, will replace buffers</param>
        /// <returns></returns>
        private bool loadScc(String file, bool init)
        {
            bool success = false;
            if (SA.TotalImportCount < 2)
            {
                // Overlay stays disabled while fewer than two imports exist. It is enabled again
                // at the end once more than one exists.
                _level2Menu[TOOLS_ID].Controls[OVERLAY_ID].Enabled = false;
            }
            //read file from disk
            byte[] buffer = null;
            try
            {
                // Reads the whole file into memory. A read failure sets TemporaryMessage to the
                // text and 5000 and returns false before any GUI change.
                FileStream fileStream = File.OpenRead(file);	  // open file for reading
                buffer = new byte[(int)fileStream.Length];
                fileStream.Read(buffer, 0, Convert.ToInt32(fileStream.Length));
                fileStream.Close();
            }
            catch
            {
                SA.TemporaryMessage = new object[2] { "Failed to read capture file!", 5000 };
                return success;
            }
            if (init)
            {

                // The import folder is stored only for the first file of a batch.
                SimpleSettings.AppSettings.LastImportDir = new FileInfo(file).DirectoryName;
                SimpleSettings.AppSettings.Save();
            }

            //try to interpret buffer and trasfer points to arrays
            success = SA.importFromFile(new FileInfo(file).Name,buffer,File.GetLastWriteTime(file),file, true) != null;

            //init gui state
            if (init || SA.TotalImportCount == 1)
            {
                // The GUI is reset for the first file of a batch or when exactly one import
                // exists. Markers, PM and the edited property are cleared, defaults are restored,
                // and the imported-files panel is shown.
                _spectrumPanel.resetMarkers(this._markerCount);
                _spectrumPanel.PM = false;
                _spectrumPanel.PropertyInEdit = SAProperty.None;
                setDefaultGuiState();
                _importedFilesControlPanelLeft.Visible = true;
                // A negative ActiveImportId means no file is active yet, so the code steps once to
                // select one.
                if (SA.ActiveImportId < 0)
                {
                    SA.changeActiveFile(1);
                }

                try
                {
                    // The mask is turned off when the active file has no reference line. Any
                    // exception from reading ActiveImport is ignored.
                    if (SA.ActiveImport.RefLine == null)
                    {
                        SA.setMask(false);
                    }
                }
                catch
                {
                }

                // Same distance-to-last-index step as in importScc, followed by loading the
                // markers from that file.
                SA.changeActiveFile(SA.ImportedFiles.Count - SA.ActiveImportId - 1);
				markerFromScc();
                Console.WriteLine(SA.ActiveImport.PiBFreq);
            }
			// Labels and realtime status are updated even when the import failed. success only
			// reports whether importFromFile returned non-null.
			setImportInfo();
            setRealtimeStatus(false);
            if (SA.TotalImportCount > 1)
            {
                _level2Menu[TOOLS_ID].Controls[OVERLAY_ID].Enabled = true;
            }
            return success;
        }
        #endregion
      
        #region slider change value methods
        /// <summary>
        /// slider mousedown event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void slider1_MouseDown(object sender, MouseEventArgs e)
        {
            // Only one slider thread runs at a time, so a press while the previous thread is alive
            // is ignored.
            if (_sliderChangeThread != null)
            {
                if (_sliderChangeThread.IsAlive)
                {
                    return;
                }
            }
            // The slider does nothing with no property in edit. For marker properties, it also
            // does nothing when the matching marker is not of type FREQ.
            if (_spectrumPanel.PropertyInEdit == SAProperty.None)
            {
                return;
            }
            else if (_spectrumPanel.PropertyInEdit >= SAProperty.M1 &&
                _spectrumPanel.PropertyInEdit <= SAProperty.M1 + _spectrumPanel.Markers.Count-1 &&
                _spectrumPanel.Markers[(int)_spectrumPanel.PropertyInEdit - (int)SAProperty.M1] .Type != Marker.FREQ)
            {
                return;
            }

            // The first direction comes from the slider's Increment. MouseMove keeps updating this
            // field, and the thread reads it on every pass.
            _sliderDirection = slider1.Increment;

            _sliderChangeThread = new Thread(new ThreadStart(procSliderChange));
            _sliderChangeThread.IsBackground = true;
            _sliderChangeThread.Start();
        }

        /// <summary>
        /// slider mouseup event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void slider1_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                // Abort stops the repeating thread. An exception here, including one from a null
                // field when MouseDown returned early, is swallowed, and the value is still
                // applied once.
                _sliderChangeThread.Abort();
            }
            catch { }
            _spectrumPanel.applyValueInEdit();
        }

        /// <summary>
        /// background thread , handles declinear incrementing of values, for slider
        /// </summary>
        private void procSliderChange()
        {
            // Every 300 ms the value is stepped by 1000 times the direction. For RefOffset, the
            // direction is first divided by 50 (integer division) with a floor of magnitude 1: 120
            // gives 2000, 30 gives 1000, and -30 gives -1000. The loop has no exit of its own and
            // ends only when MouseUp aborts the thread. A zero direction skips the step but still
            // sleeps.
            int sleepTime = 300;
            while (true)
            {
                try
                {
                    if (_sliderDirection != 0)
                    {
                        if (_spectrumPanel.PropertyInEdit == SAProperty.RefOffset)
                        {
                            int refValueIncrementAmount = _sliderDirection / 50;
                            if (refValueIncrementAmount == 0)
                            {
                                refValueIncrementAmount = _sliderDirection < 0 ? -1 : 1;
                            }
                            _spectrumPanel.incrementValueInEdit(refValueIncrementAmount * 1000, false);
                        }
                        else
                        {
                            _spectrumPanel.incrementValueInEdit(1000 * _sliderDirection,false);
                        }
                    }
                    Thread.Sleep(sleepTime);
                }
                catch { }
            }
        }

        #endregion

        #region reset and import info
        private void resetSA(bool presetButton)
        {
            // A preset press acts only in realtime and resets SA and the GUI. A non-preset call
            // switches mode by the REALTIME button's text. A preset press outside realtime does
            // nothing.
            if (SA.Realtime && presetButton)
            {
                Console.WriteLine("Realtime Preset");
                SA.reset(true, true);
                SA.Overlay = null;
                _spectrumPanel.resetMarkers(_markerCount);
                _spectrumPanel.PM = false;
                _spectrumPanel.PropertyInEdit = SAProperty.None;
                _spectrumPanel.PM_Mode = 0;
                setDefaultGuiState();
            }
            else if (!presetButton)
            {
                // Text "OFFLINE" means switching to imported mode. If nothing is imported yet in
                // realtime, the file dialog opens first, and if the user still imports nothing, no
                // state changes.
                if (((SA_Button)_level2Menu[SYSTEM_ID].Controls[REALTIME_ID]).Text == "OFFLINE")
                {
                    if (SA.Realtime && SA.TotalImportCount == 0)
                    {
                        importScc();
                    }

                    if (SA.TotalImportCount > 0)
                    {
                        // The device is closed and sent a stop command. ImportedMode is set before
                        // setImportInfo runs, so the label shows the file counter.
                        SA.close();
                        SA.sendCmd("stop\r\n");
                        SA.Overlay = null;
                        _importedFilesControlPanelLeft.Visible = true;
                        SA.ImportedMode = true;
                       
						setImportInfo();
						
						_spectrumPanel.resetMarkers(_markerCount);
                        _spectrumPanel.PM = false;
                        _spectrumPanel.PropertyInEdit = SAProperty.None;
                        _spectrumPanel.PM_Mode = 0;
                        setDefaultGuiState();
                        setRealtimeStatus(false);
                    }
                }
                else if (((SA_Button)_level2Menu[SYSTEM_ID].Controls[REALTIME_ID]).Text == "REALTIME")
                {
                    // Text "REALTIME" leaves imported mode and reopens the connection by closing
                    // and then opening it, then resets markers and the GUI.
                    _importedFilesControlPanelLeft.Visible = false;
                    setRealtimeStatus(true);
                    SA.ImportedMode = false;
                    SA.Overlay = null;
                    SA.close();
                    SA.open();
                    _spectrumPanel.resetMarkers(_markerCount);
                    _spectrumPanel.PM = false;
                    _spectrumPanel.PropertyInEdit = SAProperty.None;
                    _spectrumPanel.PM_Mode = 0;
                    setDefaultGuiState();

                }
            }
        }


        private void setImportInfo()
		{
			if (SA.ActiveImport != null)
            {
                // Names of 12 or more characters are cut to 12, with trailing dots trimmed, and
                // "..." appended. For example, "abcdefghijk.x" becomes "abcdefghijk...".
                _lImportedFileName.Text = (
					SA.ActiveImport.FileName.Length < 12 ?
                    SA.ActiveImport.FileName : 
					SA.ActiveImport.FileName.Substring(0, 12).TrimEnd('.')+"...");
                _lImportedFileTime.Text = (
					SA.ActiveImport.SccTime.ToString(TelnoZa.FORMAT_DATE_TIME));
            }
            if (SA.ImportedMode)
            {
                // The counter is one-based, so ActiveImportId 0 of 3 shows "File 1 of 3". In live
                // mode only the counter is cleared, and the name and time labels keep their last
                // values.
                _lImportedFileCounter.Text = "File " + (SA.ActiveImportId + 1) + " of " + SA.TotalImportCount;
            }
            else
            {
                _lImportedFileCounter.Text = "";
            }
           
        }
        #endregion
     
        #region slider1 event handlers
        private void slider1_MouseMove(object sender, MouseEventArgs e)
        {
            if (slider1.IsPressed)
            {
                // Only while the slider is pressed, dragging changes the step that
                // procSliderChange applies on its next pass.
                _sliderDirection = slider1.Increment;
            }
        }
        #endregion

        #region main window events

        /// <summary>
        /// resize form;
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SAMainWnd_ResizeBegin(object sender, EventArgs e)
        {
            // The flag stays set for the whole user drag-resize and is cleared again in ResizeEnd.
            _spectrumPanel.Resizing = true;
        }

        private void SAMainWnd_ResizeEnd(object sender, EventArgs e)
        {
            _spectrumPanel.Resizing = false;
        }

        private void SAMainWnd_Load(object sender, EventArgs e)
        {
           
            // The title shows the app name followed by the product version.
            this.Text = AppRes.AppName + " v" + Application.ProductVersion;
            setDevMode();
        }

        private void SAMainWnd_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Application.Exit below raises FormClosing again for every open form, this one
            // included; Mono has no guard against that, so the exit call itself is not handled.
            if (e.CloseReason == CloseReason.ApplicationExitCall)
                return;
            try
            {
                // Errors while closing SA are ignored so that shutdown still continues.
                SA.close();
            }
            catch
            {
            }
            // Closing this main window ends the whole application, including any other open forms.
            Application.Exit();
        }
        #endregion
    }
}
