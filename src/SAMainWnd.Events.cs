/*
 * Handles the main window's keyboard, display-click, analyzer-property and file drag-and-drop
 * events. Holding an arrow key starts one background thread that nudges the value being edited on
 * the spectrum panel, or steps through imported files, every 500 ms until any KeyUp clears
 * keyDown. KeyDown, KeyUp and that thread share _sliderDirection, keyDown and _sliderChangeThread.
 * KeyUp also feeds digits, the decimal point, sign changes and Enter to the panel's editor.
 * Analyzer property changes resync button selection and enable buttons per device family and
 * model, partly through Invoke on the UI thread. Dropped files are routed by extension, then
 * import info, geotags and overlay are refreshed.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;

namespace SpectrumAnalyzerControl
{
    public partial class SAMainWnd : Form
    {
        /// <summary>
        /// Worker loop for a held arrow key. It runs one step, then waits, so the first change
        /// happens as soon as the thread starts. With a property in edit it increments that value
        /// and applies it at once. With nothing in edit, in imported mode, it moves through the
        /// imported files. It returns only once keyDown is false.
        /// </summary>
        private void longKeyPressChange()
        {
            // Time between repeated steps. The wait loop below checks keyDown every 50 ms inside
            // this interval.
            int updateInterval = 500; //update every 500ms

            while (true)
            {
                try
                {
                    // A direction of 0 makes the tick do nothing, but the thread keeps waiting
                    // until the key is released.
                    if (_sliderDirection != 0)
                    {
                        if (_spectrumPanel.PropertyInEdit != SAProperty.None)
                        {
                            if (_spectrumPanel.PropertyInEdit == SAProperty.Span)
                            {
                                // The span step is a twentieth of the span, with the direction
                                // inverted. For example, with a span of 20000000 the step is
                                // 1000000, and Right or Up (direction 1) adds -1000000, which
                                // narrows the span.
                                _spectrumPanel.incrementValueInEdit(_sliderDirection * -1 * (int)(SA.Span / 20), true);
                            }
                            else if (_spectrumPanel.PropertyInEdit == SAProperty.RefOffset)
                            {
                                // Reference offset moves by one unit per tick. KeyDown starts this
                                // thread with RefOffset in edit only in imported mode.
                                _spectrumPanel.incrementValueInEdit(_sliderDirection, true);
                            }
                            else if (_spectrumPanel.PropertyInEdit == SAProperty.PMFreq
                                && _spectrumPanel.PM_Mode == 0)
                            {
                                // In PM mode 0 the PM frequency moves by a fixed 2000 per tick,
                                // whatever the span.
                                _spectrumPanel.incrementValueInEdit(_sliderDirection * 2000, true);
                            }
                            else
                            {
                                // Every other property steps by span / 20 in the key's direction.
                                // For example, a span of 100000 gives +5000 or -5000 per tick.
                                _spectrumPanel.incrementValueInEdit(_sliderDirection * (int)(SA.Span / 20), true);
                            }
                            // Applied after every step, so each tick takes effect while the key is
                            // still held rather than waiting for Enter.
                            _spectrumPanel.applyValueInEdit();
                        }
                        else
                        {
                            // With nothing in edit, arrows only act in imported mode, where they
                            // switch the active imported file by one in the key's direction.
                            if (SA.ImportedMode)
                            {
                                SA.changeActiveFile(_sliderDirection);
                                // This runs on the background thread, so the import info refresh
                                // is marshaled to the UI thread with Invoke.
                                Invoke(new MethodInvoker(() =>
                                {
                                    setImportInfo();
                                }));
                            }
                        }


                    }
                }
                catch { }
                // The 500 ms wait is cut into 50 ms sleeps so the thread ends within 50 ms
                // after KeyUp clears keyDown, also after a step that threw. The loop only stops
                // when it sees keyDown is false.
                for (int i = 0; i < updateInterval; i += 50)
                {
                    if (!keyDown)
                        return;
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Arrow keys start the repeat thread once the editing state allows it. Ctrl+S saves an
        /// image whether or not an arrow key was pressed.
        /// </summary>
        private void SAMainWnd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                // Auto-repeat KeyDown events arrive while the key is held. This check keeps them
                // from starting a second worker while the first is alive.
                if (_sliderChangeThread != null && _sliderChangeThread.IsAlive)
                {
                    return;
                }
                // Without an analyzer object there is nothing to change, and the worker would
                // dereference SA.
                if (SA == null)
                {
                    return;
                }
                //If in import mode allow adjustment of the spectrum
                if (!SA.ImportedMode && (_spectrumPanel.PropertyInEdit == SAProperty.None ||
                    _spectrumPanel.PropertyInEdit == SAProperty.RefOffset))
                    return;

                // While a marker is in edit, its list index is PropertyInEdit - 1. Only
                // frequency-type markers can be nudged by arrows, so any other type ends here.
                if (_spectrumPanel.PropertyInEdit >= SAProperty.M1 && (int)_spectrumPanel.PropertyInEdit <= (int)SAProperty.M1 + _spectrumPanel.Markers.Count - 1 &&
                    _spectrumPanel.Markers[(int)_spectrumPanel.PropertyInEdit - 1].Type != Marker.FREQ)
                    return;

                // Left and Down step negative and Right and Up step positive. The worker reads
                // this field on every tick.
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down)
                    _sliderDirection = -1;
                else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up)
                    _sliderDirection = 1;

                // keyDown must be true before Start. Otherwise the worker's first wait check would
                // see false and return after a single step.
                keyDown = true;
                _sliderChangeThread = new Thread(new ThreadStart(longKeyPressChange));
                // A background thread, so a worker still running does not keep the process alive
                // after the window closes.
                _sliderChangeThread.IsBackground = true;
                _sliderChangeThread.Start();
            }

            // Ctrl+S is checked separately from the arrow block, so it works even when the arrow
            // checks above return early.
            if (e.KeyCode == Keys.S && e.Control)
                saveImage();
        }

        /// <summary>
        /// Releasing any key, not only an arrow, clears keyDown. The repeat worker then stops
        /// within one 50 ms sleep. The released key is then passed to the panel's value editor.
        /// </summary>
        private void SAMainWnd_KeyUp(object sender, KeyEventArgs e)
        {
            keyDown = false;

            // Enter commits the typed value, and Backspace drops the last digit.
            if (e.KeyCode == Keys.Enter)
                _spectrumPanel.applyValueInEdit();
            else if (e.KeyCode == Keys.Back)
                _spectrumPanel.removeDigit();
            else if (e.KeyValue >= (int)Keys.D0 && e.KeyValue <= (int)Keys.D9)
                _spectrumPanel.addDigit((e.KeyValue - (int)Keys.D0).ToString());
            else if (e.KeyValue >= (int)Keys.NumPad0 && e.KeyValue <= (int)Keys.NumPad9)
                _spectrumPanel.addDigit((e.KeyValue - (int)Keys.NumPad0).ToString());
            else if (e.KeyCode == Keys.Decimal || e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Oemcomma)
                _spectrumPanel.addDigit(".");
            else if (e.KeyCode == Keys.Add)
                _spectrumPanel.changeValueInEditSign("");
            else if (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract)
                if (_spectrumPanel.PropertyInEdit != SAProperty.Span && _spectrumPanel.PropertyInEdit != SAProperty.Start && _spectrumPanel.PropertyInEdit != SAProperty.Center && _spectrumPanel.PropertyInEdit != SAProperty.Stop)
                    _spectrumPanel.changeValueInEditSign("-");
        }

        /// <summary>
        /// Reacts to clicks on the spectrum display only while a property is in edit. A frequency
        /// click opens the FREQ menus with the button for the edited property selected. A marker
        /// click opens the marker menu for that marker. Both branches end with manageResize so the
        /// layout fits the menus now shown.
        /// </summary>
        void SA_Display_PropertyChanged(object sender, PropertyChangedEventArgs data)
        {
            // FREQ_CLICK_EVENT: select the FREQ main button and show its level-2 menu.
            if (_spectrumPanel.PropertyInEdit != SAProperty.None &&  data.PropertyName == SA_Display.FREQ_CLICK_EVENT)
            {
                // If another main menu was active, all main buttons are cleared and FREQ is
                // selected. Level-3 menus are hidden first.
                if (!((SA_Button)pMainMenu.Controls[FREQ_ID]).IsSelected)
                {
                    hideLevel3Menu();
                    deselectLevel2MenuControls();
                    foreach (Control c in pMainMenu.Controls)
                    {
                        ((SA_Button)c).setSelected(false);
                    }
                    ((SA_Button)pMainMenu.Controls[FREQ_ID]).setSelected(true);
                    _level2Menu[FREQ_ID].Visible = true;
                }

                // The layout is resized after the menu change and again at the end, once the value
                // input is shown.
                manageResize();
                deselectLevel2MenuControls();

                _level2Menu[FREQ_ID].Visible = true;
                // Finds the level-2 button for the edited property. The START/STOP button is
                // matched by its text, and its level-3 sub-buttons by Tag against the
                // PropertyInEdit name. Any other button is matched directly by Tag.
                foreach (Control c in _level2Menu[FREQ_ID].Controls)
                {
                    if (c.Text.Equals("START\nSTOP"))
                    {
                        foreach (Control sc in _level3Menu[FREQ_ID][STARTSTOP_ID].Controls)
                        {
                            // Only the sub-button whose Tag matches the edited property stays
                            // selected. When one matches, the START/STOP panel and its parent
                            // button are shown selected.
                            if (sc.Tag.Equals(_spectrumPanel.PropertyInEdit.ToString()))
                            {
                                _level3Menu[FREQ_ID][STARTSTOP_ID].Visible = true;
                                ((SA_Button)sc).setSelected(true);
                                ((SA_Button)c).setSelected(true);
                            }
                            else
                            {
                                ((SA_Button)sc).setSelected(false);
                            }
                        }
                    }
                    else if (c.Tag.Equals(_spectrumPanel.PropertyInEdit.ToString()))
                    {
                        // A direct match hides the START/STOP sub-panel. The break ends the search
                        // at the first matching button.
                        _level3Menu[FREQ_ID][STARTSTOP_ID].Visible = false;
                        ((SA_Button)c).setSelected(true);
                        break;
                    }
                }

                // The marker menu, the REF control and the signal ID control are hidden while a
                // frequency value is being typed.
                _level2Menu[MARKER_ID].Visible = false;
                _level2Menu[SYSTEM_ID].Controls[REF_ID].Visible = false;
                _level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Visible = false;

                setValueInput(true);//Freq change
                manageResize();
            }

            else if (_spectrumPanel.PropertyInEdit != SAProperty.None &&  data.PropertyName == SA_Display.MARKER_CLICK_EVENT)
                {
                    // Marker list index of the edited marker. The same index selects its level-2
                    // button and its level-3 panel.
                    int index = (int)_spectrumPanel.PropertyInEdit - 1;

                    // Switching from another main menu hides every level-2 panel and selects only
                    // the MARKER main button.
                    if (!((SA_Button)pMainMenu.Controls[MARKER_ID]).IsSelected)
                    {
                        hideLevel3Menu();
                        deselectLevel2MenuControls();
                        foreach (Panel p in _level2Menu)
                            p.Visible = false;
                        foreach (Control c in pMainMenu.Controls)
                            ((SA_Button)c).setSelected(false);
                        ((SA_Button)pMainMenu.Controls[MARKER_ID]).setSelected(true);
                    }

                    hideLevel3Menu();
                    deselectLevel2MenuControls();

                    _level2Menu[MARKER_ID].Visible = true;
                    ((SA_Button)_level2Menu[MARKER_ID].Controls[index]).setSelected(true);

                    // Shows this marker's option panel and the unit buttons for value entry.
                    _level3Menu[MARKER_ID][index].Visible = true;
                    setUnitButtons(true);


                    // Typed value input is enabled only for frequency-type markers.
                    setValueInput(_spectrumPanel.Markers[index].Type == Marker.FREQ);
                    // The sign button shows only for delta markers, since their value can be a
                    // negative offset.
                    btn_change_sign.Visible = _spectrumPanel.Markers[(int)_spectrumPanel.PropertyInEdit - 1].Delta;

                    manageResize();
                }
        }

        /// <summary>
        /// Syncs the menu buttons with analyzer state after a property change. Specific property
        /// names update their own buttons. Then, for every name except a Mask change with a
        /// reference line present, the device-dependent block at the end re-enables controls by
        /// family and model on the UI thread.
        /// </summary>
        void SA_PropertyChanged(object sender, PropertyChangedEventArgs data)
        {
            // Realtime status change. The GUI update runs on the UI thread through Invoke.
            if (data.PropertyName == TelnoZa.TITLE_REALTIME)
            {
                try
                {
                    Invoke(new MethodInvoker(() =>
                    {
                        // The condition reduces to SA.Realtime || !SA.IsDetected. For example,
                        // realtime off and no device detected resets the GUI to defaults and shows
                        // realtime on. Realtime off with a device detected only shows realtime
                        // off.
                        if ((!SA.Realtime && !SA.IsDetected) || SA.Realtime)
                        {
                            setDefaultGuiState();
                            setRealtimeStatus(true);
                        }
                        else
                        {
                            setRealtimeStatus(false);
                        }

                        // Redraws the realtime button so its new status shows.
                        _level2Menu[SYSTEM_ID].Controls[REALTIME_ID].Invalidate();
                    }));
                }
                catch { }
            }
            // The LNA button is shown selected when SA.Lna is 1.
            if (data.PropertyName == "LNA") //update LNA button
            {
                ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).setSelected(SA.Lna == 1, true);
            }
            // The signal ID button is shown selected when SA.SignID is 1.
            if (data.PropertyName == "SignalID") //update Signal ID button
            {
                ((SA_Button)_level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID]).setSelected(SA.SignID == 1 ? true : false, true);
            }

            // Mask change. With a reference line, enabling is shown. Its level is editable only
            // when the line is visible and relative, and its center and status buttons only when
            // it is visible. Without a reference line, all of these are disabled.
            if (data.PropertyName == "Mask")
            {
                if (SA.RefLine != null)
                {
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_ENABLE_ID]).setSelected(true, true);
                    //Reference line value and reference line center frequency
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID]).Enabled = SA.RefLine.Visible ? SA.RefLine.IsRelative : false;
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID]).Enabled = SA.RefLine.Visible;

                    //SHOW mask status
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID]).setSelected(_spectrumPanel.ShowMaskStatus);
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID]).Enabled = SA.RefLine.Visible;
                    // This return ends the handler. A Mask change with a reference line therefore
                    // skips the Monitor block and the device-dependent enabling below, while one
                    // without a line falls through to them.
                    return;
                }
                else
                {
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_ENABLE_ID]).setSelected(false, true);
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID]).Enabled = false;
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID]).Enabled = false;
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID]).Enabled = false;
                }

            }
            // Monitor change: resyncs marker, PM, hold, averaging and detector buttons from
            // current analyzer state.
            if (data.PropertyName == "Monitor")
            {
                // For each marker, buttons 0 and 1 are cleared. Button 2 is selected for
                // frequency-type markers. The type's other button is slot 3 for marker index 1 and
                // slot 4 for higher indexes, and it is cleared or set opposite to button 2.
                foreach (SA_Marker sam in _spectrumPanel.Markers)
                {
                    ((SA_Button)_level3Menu[MARKER_ID][sam.Index - 1].Controls[0]).setSelected(false, true);
                    ((SA_Button)_level3Menu[MARKER_ID][sam.Index - 1].Controls[1]).setSelected(false, true);
                    if (sam.Type == Marker.FREQ)
                    {
                        ((SA_Button)_level3Menu[MARKER_ID][sam.Index - 1].Controls[2]).setSelected(true, true);
                        if (sam.Index > 1)
                            ((SA_Button)_level3Menu[MARKER_ID][sam.Index - 1].Controls[4]).setSelected(false, true);
                        else
                            ((SA_Button)_level3Menu[MARKER_ID][sam.Index - 1].Controls[3]).setSelected(false, true);
                    }
                    else
                    {
                        ((SA_Button)_level3Menu[MARKER_ID][sam.Index - 1].Controls[2]).setSelected(false, true);
                        if (sam.Index > 1)
                            ((SA_Button)_level3Menu[MARKER_ID][sam.Index - 1].Controls[4]).setSelected(true, true);
                        else
                            ((SA_Button)_level3Menu[MARKER_ID][sam.Index - 1].Controls[3]).setSelected(true, true);
                    }
                }


                ((SA_Button)_level3Menu[TOOLS_ID][PIB_ID].Controls[0]).setSelected(_spectrumPanel.PM, true);
                ((SA_Button)_level3Menu[TOOLS_ID][PIB_ID].Controls[2]).setSelected(true, true);

                ((SA_Button)_level3Menu[TRACE_ID][HOLD_ID].Controls[0]).setSelected(SA.HoldMode == ValueHoldMode.MaxHold, true);
                ((SA_Button)_level3Menu[TRACE_ID][HOLD_ID].Controls[1]).setSelected(SA.HoldMode == ValueHoldMode.MinHold, true);
                ((SA_Button)_level3Menu[TRACE_ID][HOLD_ID].Controls[2]).setSelected(SA.HoldMode == ValueHoldMode.MinMaxHold, true);
                ((SA_Button)_level3Menu[TRACE_ID][AVG_ID].Controls[0]).setSelected(SA.SampleCount == 2, true);
                ((SA_Button)_level3Menu[TRACE_ID][AVG_ID].Controls[1]).setSelected(SA.SampleCount == 4, true);
                ((SA_Button)_level3Menu[TRACE_ID][AVG_ID].Controls[2]).setSelected(SA.SampleCount == 8, true);
                ((SA_Button)_level3Menu[TRACE_ID][AVG_ID].Controls[3]).setSelected(SA.SampleCount == 16, true);
                ((SA_Button)_level3Menu[TRACE_ID][DETECT_ID].Controls[0]).setSelected(SA.Detect_mode == Detector.MAX, true);
                ((SA_Button)_level3Menu[TRACE_ID][DETECT_ID].Controls[1]).setSelected(SA.Detect_mode == Detector.MIN, true);
                ((SA_Button)_level3Menu[TRACE_ID][DETECT_ID].Controls[2]).setSelected(SA.Detect_mode == Detector.AVG, true);
            }

            // Device-dependent enabling, marshaled to the UI thread. Branches are tried in order
            // by family string and device model, so only the first match applies. RBW and VBW
            // menus are disabled in imported mode. The LNA, attenuation, REF and RBW/VBW option
            // buttons follow what each model offers.
            try
            {
                Invoke(new MethodInvoker(() =>
                {
                    //Run 3_3
                    if (SA.Family == SpectrumFamily.Sub3.ToString() && SA.CurrentDevice == SC_Device.SC_0_3_3)
                    {
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = !SA.ImportedMode;

                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).Enabled = true;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID]).Enabled = true;

                        ((SA_Button)_level2Menu[SYSTEM_ID].Controls[REF_ID]).Enabled = true;


                        ((SA_Button)_level3Menu[FREQ_ID][VBW_ID].Controls[VBW100]).Enabled = false;//For subGHZ hide 10MHz button
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW10]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW30]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW300]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW1000]).Enabled = false;
                    }
                    // Run 3_4
                    else if (SA.Family == SpectrumFamily.Sub3.ToString() && SA.CurrentDevice == SC_Device.SC_0_34)
                    {
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = !SA.ImportedMode;

                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).Enabled = true;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID]).Enabled = true;

                        ((SA_Button)_level3Menu[FREQ_ID][VBW_ID].Controls[VBW100]).Enabled = false;//For subGHZ hide 10MHz button
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW10]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW30]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW300]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW1000]).Enabled = false;
                    }

                    else if (SA.Family == SpectrumFamily.V2.ToString() && SA.CurrentDevice == SC_Device.SC_0_01_3_V2)
                    {
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = !SA.ImportedMode;

                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).Enabled = true;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID]).Enabled = true;

                        ((SA_Button)_level3Menu[FREQ_ID][VBW_ID].Controls[VBW100]).Enabled = false;//For subGHZ hide 10MHz button
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW10]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW30]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW300]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW1000]).Enabled = false;
                    }

                    else if (SA.Family == SpectrumFamily.V2.ToString() && SA.CurrentDevice == SC_Device.SC_2_8_V2)
                    {
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = !SA.ImportedMode;

                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).Enabled = true;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID]).Enabled = true;

                        ((SA_Button)_level3Menu[FREQ_ID][VBW_ID].Controls[VBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW10]).Enabled = false;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW30]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW300]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW1000]).Enabled = true;
                    }
                    else if (SA.Family == SpectrumFamily.V2.ToString() && SA.CurrentDevice == SC_Device.SC_6_20_V2)
                    {
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = !SA.ImportedMode;

                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).Enabled = true;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID]).Enabled = true;

                        ((SA_Button)_level3Menu[FREQ_ID][VBW_ID].Controls[VBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW10]).Enabled = false;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW30]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW300]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW1000]).Enabled = true;
                    }
                    else if (SA.Family == SpectrumFamily.V2.ToString() && SA.CurrentDevice == SC_Device.SC_16_26_5_V2)
                    {
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).Enabled = false;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID]).Enabled = true;

                        ((SA_Button)_level2Menu[SYSTEM_ID].Controls[REF_ID]).Enabled = false;
                        ((SA_Button)_level3Menu[FREQ_ID][VBW_ID].Controls[VBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW10]).Enabled = false;//For W version hide 0.1 and 1 MHz button
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW30]).Enabled = false;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW300]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW1000]).Enabled = true;
                    }
                    else if ((SA.Family == SpectrumFamily.V2.ToString() && SA.CurrentDevice == SC_Device.SC_24_40_V2) ||
                             SA.CurrentDevice == SC_Device.SC_24_43_V2
                             )
                    {
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = !SA.ImportedMode;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).Enabled = false;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID]).Enabled = false;

                        ((SA_Button)_level2Menu[SYSTEM_ID].Controls[REF_ID]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][VBW_ID].Controls[VBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW10]).Enabled = false;//For C version hide 0.1 and 1 MHz button
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW30]).Enabled = false;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW100]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW300]).Enabled = true;
                        ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW1000]).Enabled = true;
                    }
                    else if (SA.Family == SA.parameters[SAParam.Family].ToString() && !SA.ImportedMode)
                    {
                        // Fallback for a live device whose family equals the stored family
                        // parameter but matched no model above. Sub3 keeps RBW/VBW with its button
                        // set, and any other family has RBW/VBW disabled. LNA, attenuation and REF
                        // are disabled in both cases.
                        if (SA.Family == SpectrumFamily.Sub3.ToString())
                        {
                            ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = !SA.ImportedMode;
                            ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = !SA.ImportedMode;
                            ((SA_Button)_level3Menu[FREQ_ID][VBW_ID].Controls[VBW100]).Enabled = false;//For subGHZ hide 10MHz button
                            ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW10]).Enabled = true;
                            ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW30]).Enabled = true;
                            ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW100]).Enabled = true;
                            ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW300]).Enabled = true;
                            ((SA_Button)_level3Menu[FREQ_ID][RBW_ID].Controls[RBW1000]).Enabled = false;
                        }
                        else
                        {
                            ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).Enabled = false;
                            ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).Enabled = false;
                        }
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).Enabled = false;
                        ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID]).Enabled = false;
                        ((SA_Button)_level2Menu[SYSTEM_ID].Controls[REF_ID]).Enabled = false;
                    }

                    // Signal ID is offered for a live V2 device only at resolution bandwidth 1000,
                    // and always for live Eband or V1. Otherwise it is hidden and disabled,
                    // including in imported mode.
                    if (SA.Family == SpectrumFamily.V2.ToString() && !SA.ImportedMode && SA.ResolutionBandwidth == 1000)
                    {
                        _level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Visible = true;
                        _level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Enabled = true;
                    }
                    else if ((SA.Family == SpectrumFamily.Eband.ToString() && !SA.ImportedMode) || 
                        (SA.Family == SpectrumFamily.V1.ToString() && !SA.ImportedMode))
                    {
                        _level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Visible = true;
                        _level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Enabled = true;
                    }
                    else
                    {
                        _level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Visible = false;
                        _level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Enabled = false;
                    }

                    // Firmware update is enabled only for a live V1 device.
                    if (SA.Family == SpectrumFamily.V1.ToString() && !SA.ImportedMode)
                    {
                        _level2Menu[SYSTEM_ID].Controls[UPDATEFW_ID].Enabled = true;
                    }
                    else
                    {
                        _level2Menu[SYSTEM_ID].Controls[UPDATEFW_ID].Enabled = false;
                    }

                    // The detector menu is enabled only when the family matches the stored family
                    // parameter, is not V1, and the analyzer is not in imported mode.
                    if (SA.Family == SA.parameters[SAParam.Family].ToString())
                    {
                        if ((SA.Family != SpectrumFamily.V1.ToString()) && !SA.ImportedMode)
                            _level2Menu[TRACE_ID].Controls[DETECT_ID].Enabled = true;
                        else
                            _level2Menu[TRACE_ID].Controls[DETECT_ID].Enabled = false;
                    }
                    else
                        _level2Menu[TRACE_ID].Controls[DETECT_ID].Enabled = false;
                }));
            }
            catch (Exception e)
            {
                // Errors from the UI update are written to the console and the handler returns
                // normally.
                Console.WriteLine(e);
            }
        }

        void btn_slider_numpad_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Removes the active imported file only when more than one is loaded, so the last import
        /// can't be removed here. Afterwards the active file moves one step back, and markers and
        /// import info are refreshed.
        /// </summary>
        private void _bRemoveImport_Click(object sender, EventArgs e)
        {
            if (SA != null && SA.ImportedMode)
            {
                if (SA.ImportedFiles.Count > 1)
                {
                    SA.removeActiveImport();
                    SA.changeActiveFile(-1);
                    markerFromScc();
                    setImportInfo();
                }
            }
        }

        /// <summary>
        /// Imports dropped files by extension: gpx through the GPS import dialog, scc through
        /// loadScc, and the monitor extension as monitoring settings. Then the active file may
        /// switch and import info, geotags and overlay are refreshed.
        /// </summary>
        private void SAMainWnd_DragDrop(object sender, DragEventArgs e)
        {
            SA.log("Drag & Drop data " + e.Data.ToString());
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] flist = (string[])e.Data.GetData(DataFormats.FileDrop);
                // The automatic file switch is passed to loadScc only when nothing is imported
                // yet. Once files are loaded, new scc files don't switch the active file inside
                // loadScc.
                bool automaticSwitchFile = true;
                if (SA.ImportedMode && SA.ImportedFiles != null && SA.ImportedFiles.Count > 0)
                {
                    automaticSwitchFile = false;
                }
                // Set when any loadScc call returns true. It triggers one switch after all files
                // are processed.
                bool automaticImportSwitch = false;
                foreach (string s in flist)
                {
                    SA.log("Importing : " + s);
                    // The extension is the text after the last dot, compared in lower case. A name
                    // without a dot is compared as a whole.
                    string[] parts = s.Split('.');
                    if (parts[parts.Length - 1].ToLower() == "gpx")
                    {
                        // GPX tracks are accepted only in imported mode, with one modal dialog per
                        // dropped file.
                        if (SA.ImportedMode)
                        {
                            SM_GPS_Impot gpsi = new SM_GPS_Impot(SA, s);
                            gpsi.ShowDialog();
                        }
                    }
                    else if (parts[parts.Length - 1].ToLower() == "scc")
                    {
                        if (loadScc(s, automaticSwitchFile))
                            automaticImportSwitch = true;
                    }
                    else if (parts[parts.Length - 1].ToLower() == SpectrumMonitor.FILE_EXTENSION)
                    {
                        SpectrumMonitor sm = null;
                        try
                        {
                            sm = SpectrumMonitor.FromFile(SA, s);
                        }
                        catch (Exception exception)
                        {
                            // A monitoring file that fails to load shows an error and leaves sm
                            // null, so nothing is applied.
                            MessageBox.Show("Failed to import monitoring mode settings! Error = " + exception.Message,
                                "Monitoring Configuration Error", MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                        if (sm != null)
                            sm.applyToSA(_spectrumPanel);
                    }
                }

                if (automaticImportSwitch)
                {
                    // The step is the distance from ActiveImportId to the last list index. For
                    // example, with 5 files and ActiveImportId 1 the step is 3.
                    SA.changeActiveFile(SA.ImportedFiles.Count - SA.ActiveImportId - 1);
                }
                setImportInfo();
                // Geotags all imports with a zero time offset.
                SA.geotagImports(new TimeSpan(0, 0, 0));
                    // The overlay is recalculated with its current type so it covers the newly
                    // imported data.
                    if (SA.Overlay != null)
                        SA.calculateOverlay(SA.Overlay.Type);
            }
        }
    }
}
