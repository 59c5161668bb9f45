/*
 * Builds the right-hand button menus of the analyzer window and lets them be hidden again. Each
 * create…Menu method makes one hidden level-2 panel of category buttons and stores it in
 * _level2Menu under the category ID. It also builds one hidden level-3 panel per category button
 * that opens a submenu, stores those as a Panel array in _level3Menu, and adds every panel to
 * _controlPanel. The three create…Button helpers give every button the same backgrounds and place
 * it by its slot index. change_unit_click switches the edit frequency unit between GHz and MHz,
 * and hideLevel3Menu hides every level-3 panel and clears the buttons tagged with _deselectTag.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using SpectrumAnalyzerControl.Properties;
using System.Threading;

namespace SpectrumAnalyzerControl
{
    public partial class SAMainWnd : Form
    {
        /// <summary>
        /// Initializes the Frequency submenu.
        /// </summary>
        private void createFrequencyMenu()
        {
            // The level-2 panel sits at x=153, one button column right of the level-3 panels at
            // x=77, so a submenu opens to the left of the category column.
            Panel control_settings = new Panel();
            control_settings.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_settings.Location = new Point(153, 3);
            control_settings.Size = new Size(77, 381);
            control_settings.Visible = false;

            // The CENTER button uses slot 0, and no level-3 panel is stored at index 0 below, so
            // that entry of freq_mods stays null; hideLevel3Menu skips null entries for this
            // reason.
            control_settings.Controls.Add(createSimpleButton("CENTER", 0, true, level_2_settings_click, SAProperty.Center.ToString()));
            control_settings.Controls.Add(createSimpleButton("SPAN", SPAN_ID, true, level_2_settings_click, SAProperty.Span.ToString()));
            // START/STOP gets no tag, unlike the single-value buttons, which carry their
            // SAProperty name as the tag.
            control_settings.Controls.Add(createSimpleButton("START\nSTOP", STARTSTOP_ID, true, level_2_settings_click));
            control_settings.Controls.Add(createSimpleButton("RBW", RBW_ID, true, level_2_settings_click, SAProperty.RBW.ToString(), 12));
            control_settings.Controls.Add(createSimpleButton("VBW", VBW_ID, true, level_2_settings_click, SAProperty.VBW.ToString(), 12));

            // The panel is stored now but added to _controlPanel only at the end of the method,
            // after all its submenus.
            _level2Menu[FREQ_ID] = control_settings;

            // The array has one slot per level-2 button, and each submenu is stored at the index
            // of the button that opens it.
            Panel[] freq_mods = new Panel[control_settings.Controls.Count];

            // This panel is a ControlPanel, while some sibling panels in this method are plain
            // Panels.
            Panel control_span = new ControlPanel();
            control_span.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_span.Location = new Point(77, 3);
            control_span.Size = new Size(77, 381);
            control_span.Visible = false;

            // The MIN/FULL SPAN buttons are passed toggleable = false, so they act as one-shot
            // actions rather than staying selected.
            control_span.Controls.Add(createSimpleButton("MIN\nSPAN", MIN_SPAN_ID, false, span_settings_click));
            control_span.Controls.Add(createSimpleButton("FULL\nSPAN", MAX_SPAN_ID, false, span_settings_click));
            freq_mods[SPAN_ID] = control_span;

            _controlPanel.Controls.Add(control_span);

            Panel control_start_stop = new Panel();
            control_start_stop.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_start_stop.Location = new Point(77, 3);
            control_start_stop.Size = new Size(77, 381);
            control_start_stop.Visible = false;

            // START and STOP share one handler, and each carries its own SAProperty name as its
            // tag.
            control_start_stop.Controls.Add(createSimpleButton("START", START_FREQ, true, start_stop_settings_click, SAProperty.Start.ToString()));
            control_start_stop.Controls.Add(createSimpleButton("STOP", STOP_FREQ, true, start_stop_settings_click, SAProperty.Stop.ToString()));
            freq_mods[STARTSTOP_ID] = control_start_stop;

            _controlPanel.Controls.Add(control_start_stop);

            Panel control_rbw = new Panel();
            control_rbw.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_rbw.Location = new Point(77, 3);
            // These panels are taller than the others to fit the longer RBW and VBW lists plus
            // AUTO: six RBW values and AUTO take seven 76-pixel rows.
            control_rbw.Size = new Size(77, 532);
            control_rbw.Visible = false;

            // Enum.GetValues returns the RBW values sorted by value, and each button shows the
            // numeric value of its entry. Button index i is both the vertical slot and the
            // position in Controls, so control index i matches the i-th enum entry.
            for (int i = 0; i < Enum.GetValues(typeof(RBW)).Length; i++)
            {
                control_rbw.Controls.Add(createSimpleButton(((int)Enum.GetValues(typeof(RBW)).GetValue(i)).ToString(), i, true, rbw_settings_click, null, 13, false));
            }

            // AUTO takes the slot after the last RBW value, so with six RBW values it is index 6,
            // the seventh row.
            control_rbw.Controls.Add(createSimpleButton("AUTO", Enum.GetValues(typeof(RBW)).Length, true, rbw_settings_click, null, 13, false));

            /* Specific rules for Sub-3 */
            if (SA.Family == SpectrumFamily.Sub3.ToString())
                control_rbw.Controls[RBW1000].Enabled = false;
            else if (SA.Family == SpectrumFamily.V2.ToString())
            {
                // RBW10, RBW30 and RBW1000 are used here as indexes into Controls. They only reach
                // the intended buttons if they equal the positions of those values in the sorted
                // enum order above. The disabled buttons are still added, so slots keep their
                // positions.
                control_rbw.Controls[RBW10].Enabled = false;
                control_rbw.Controls[RBW30].Enabled = false;
            }
            // RBW_ID must be below the level-2 button count (five), or this store throws
            // IndexOutOfRangeException.
            freq_mods[RBW_ID] = control_rbw;

            _controlPanel.Controls.Add(control_rbw);

            Panel control_vbw = new Panel();
            control_vbw.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_vbw.Location = new Point(77, 3);
            // The VBW panel is 480 pixels tall, less than the RBW panel's 532, and holds the VBW
            // values plus AUTO.
            control_vbw.Size = new Size(77, 480);
            control_vbw.Visible = false;

            for (int i = 0; i < Enum.GetValues(typeof(VBW)).Length; i++)
            {
                // Same layout as the RBW loop: labels are the numeric enum values in sorted order,
                // and deselect = false is passed to each button.
                control_vbw.Controls.Add(createSimpleButton(((int)Enum.GetValues(typeof(VBW)).GetValue(i)).ToString(), i, true, vbw_settings_click, null, 13, false));
            }

            // AUTO again takes index Enum length, one row below the last VBW value.
            control_vbw.Controls.Add(createSimpleButton("AUTO", Enum.GetValues(typeof(VBW)).Length, true, vbw_settings_click, null, 13, false));
            freq_mods[VBW_ID] = control_vbw;

            _controlPanel.Controls.Add(control_vbw);

            // The submenu array is stored only after all its panels are built, so hideLevel3Menu
            // sees a complete set.
            _level3Menu[FREQ_ID] = freq_mods;
            // The level-2 frequency panel is added last, after its level-3 panels.
            _controlPanel.Controls.Add(control_settings);
        }

        /// <summary>
        /// Initializes the Markers submenu.
        /// </summary>
        private void createMarkerMenu()
        {
            // The marker panel is 154 wide, two 77-pixel columns, and starts at x=76 so it fills
            // the same width as a level-2 column plus a level-3 column.
            Panel control_marker = new ControlPanel();
            control_marker.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_marker.Location = new Point(76, 3);
            control_marker.Size = new Size(154, 381);
            control_marker.Visible = false;

            // Marker buttons 0–4 form the left column and 5–9 the right one; createMarkerButton
            // wraps the column at index 5. Each button draws its letter over its own color image.
            control_marker.Controls.Add(createMarkerButton("A", 0, true, level_2_settings_click, Resources.btn_m1_color));
            control_marker.Controls.Add(createMarkerButton("B", 1, true, level_2_settings_click, Resources.btn_m2_color));
            control_marker.Controls.Add(createMarkerButton("C", 2, true, level_2_settings_click, Resources.btn_m3_color));
            control_marker.Controls.Add(createMarkerButton("D", 3, true, level_2_settings_click, Resources.btn_m4_color));
            control_marker.Controls.Add(createMarkerButton("E", 4, true, level_2_settings_click, Resources.btn_m5_color));
            control_marker.Controls.Add(createMarkerButton("F", 5, true, level_2_settings_click, Resources.btn_m6_color));
            control_marker.Controls.Add(createMarkerButton("G", 6, true, level_2_settings_click, Resources.btn_m7_color));
            control_marker.Controls.Add(createMarkerButton("H", 7, true, level_2_settings_click, Resources.btn_m8_color));
            control_marker.Controls.Add(createMarkerButton("I", 8, true, level_2_settings_click, Resources.btn_m9_color));
            // The tenth button is labelled "K" and uses the btn_m10 color image.
            control_marker.Controls.Add(createMarkerButton("K", 9, true, level_2_settings_click, Resources.btn_m10_color));

            // Unlike the frequency menu, the level-2 marker panel is added to _controlPanel before
            // its level-3 panels.
            _level2Menu[MARKER_ID] = control_marker;
            _controlPanel.Controls.Add(control_marker);

            // The per-marker array is sized by _markerCount, not by the ten buttons above, so it
            // matches the buttons only when _markerCount is ten.
            Panel[] mark_mods = new Panel[_markerCount];
            for (int i = 0; i < _markerCount; i++)
            {
                Panel control_marker_settings = new ControlPanel();
                control_marker_settings.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
                // Per-marker panels sit at x=0, left of the two-column marker panel, instead of
                // the x=77 used by the other menus.
                control_marker_settings.Location = new Point(0, 3);
                control_marker_settings.Size = new Size(77, 381);
                control_marker_settings.Visible = false;

                // All buttons of marker i carry tag "M" + (i + 1); for example, i = 0 gives "M1"
                // and i = 9 gives "M10". They all share marker_settings_click, so the tag is what
                // ties a click to its marker.
                control_marker_settings.Controls.Add(createSimpleButton("MAX", 0, true, marker_settings_click, "M" + (i + 1).ToString(),
                   15, false));
                control_marker_settings.Controls.Add(createSimpleButton("MIN", 1, true, marker_settings_click, "M" + (i + 1).ToString(),
                   15, false));
                control_marker_settings.Controls.Add(createSimpleButton("FREQ", 2, true, marker_settings_click, "M" + (i + 1).ToString(),
                   15, false));

                // Marker 1 gets no delta button, so its "none" icon button sits in slot 3. Every
                // other marker has delta in slot 3 and "none" in slot 4.
                if (i == 0)
                {
                    // The "none" button is added with deselect = false and then preselected, so
                    // each marker panel starts in the "none" state.
                    control_marker_settings.Controls.Add(createIconButton(3, true, marker_settings_click, "M" + (i + 1).ToString(),
                        Resources.btn_markernone_icon_normal, Resources.btn_markernone_icon_selected, false));
                    ((SA_Button)(control_marker_settings.Controls[3])).setSelected(true);
                }
                else
                {
                    // Delta is added with deselect left at its default true.
                    control_marker_settings.Controls.Add(createIconButton(3, true, marker_settings_click, "M" + (i + 1).ToString(),
                        Resources.btn_delta_icon_normal, Resources.btn_delta_icon_selected));
                    // The Controls index 4 used just below is this button, because it is the fifth
                    // one added.
                    control_marker_settings.Controls.Add(createIconButton(4, true, marker_settings_click, "M" + (i + 1).ToString(),
                        Resources.btn_markernone_icon_normal, Resources.btn_markernone_icon_selected, false));
                    ((SA_Button)(control_marker_settings.Controls[4])).setSelected(true);
                }

                // mark_mods[i] is the submenu for marker button i; it is filled for every i below
                // _markerCount.
                mark_mods[i] = control_marker_settings;

                _controlPanel.Controls.Add(control_marker_settings);
            }

            // Stored once all per-marker panels exist.
            _level3Menu[MARKER_ID] = mark_mods;
        }

        /// <summary>
        /// Initializes the Trace submenu.
        /// </summary>
        private void createTraceMenu()
        {
            /* Level 2 traces buttons */
            Panel control_trace = new ControlPanel();
            // The trace panel is 480 tall, taller than the 381 used by most panels, to fit six
            // buttons.
            control_trace.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_trace.Location = new Point(153, 3);
            control_trace.Size = new Size(77, 480);
            control_trace.Visible = false;

            control_trace.Controls.Add(createSimpleButton("AVG", AVG_ID, true, level_2_settings_click));
            control_trace.Controls.Add(createSimpleButton("HOLD", HOLD_ID, true, level_2_settings_click));
            control_trace.Controls.Add(createSimpleButton("SWEEP\nMODE", SWEEP_ID, true, level_2_settings_click));
            control_trace.Controls.Add(createSimpleButton("DETECT\nMODE", DETECT_ID, true, level_2_settings_click, null, 9));
            // The SPECTRUM MONITOR button uses the literal slot 4, and its submenu is stored at
            // trace_mods[4] below. The two must change together.
            control_trace.Controls.Add(createSimpleButton("SPECTRUM\nMONITOR", 4, true, level_2_settings_click, null, 9));
            // SIGNAL ID carries a tag and a smaller font, but no level-3 panel is stored for it,
            // so its trace_mods entry stays null.
            control_trace.Controls.Add(createSimpleButton("SIGNAL\nID", SIGNAL_ID_ID, true, level_2_settings_click, SAProperty.SignalID.ToString(), 10));

            // Stored and added before its level-3 panels.
            _level2Menu[TRACE_ID] = control_trace;
            _controlPanel.Controls.Add(control_trace);
            /* Level 3 sample count */
            Panel[] trace_mods = new Panel[control_trace.Controls.Count];

            // The AVG submenu has one button per entry in SA.sampleCntValues. Each label is the
            // count's text and each index is its position in that list.
            Panel control_avg = new ControlPanel();
            control_avg.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_avg.Location = new Point(77, 3);
            control_avg.Size = new Size(77, 381);
            control_avg.Visible = false;

            // Each button's position in sampleCntValues is also its slot index, so a list with
            // more entries than fit the panel's 381 pixels would place buttons below its bottom
            // edge.
            for (int i = 0; i < SA.sampleCntValues.Count; i++)
            {
                control_avg.Controls.Add(createSimpleButton(SA.sampleCntValues[i].ToString(), i, true, sample_settings_click,
                    null, 15));
            }

            // AVG_ID, HOLD_ID, SWEEP_ID and DETECT_ID each index this array and must be below its
            // length of six.
            trace_mods[AVG_ID] = control_avg;

            _controlPanel.Controls.Add(control_avg);

            /* Level 3 Hold */
            Panel control_hold = new ControlPanel();
            control_hold.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_hold.Location = new Point(77, 3);
            control_hold.Size = new Size(77, 381);
            control_hold.Visible = false;

            // One button per _holdModes entry, labelled with that string.
            for (int i = 0; i < _holdModes.Length; i++)
            {
                control_hold.Controls.Add(createSimpleButton(_holdModes[i], i, true, hold_settings_click, null, 12));
            }

            trace_mods[HOLD_ID] = control_hold;

            _controlPanel.Controls.Add(control_hold);

            /* Level 3 Sweep Mode */
            Panel control_sweep = new Panel();
            control_sweep.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_sweep.Location = new Point(77, 3);
            control_sweep.Size = new Size(77, 381);
            control_sweep.Visible = false;

            // The loop count comes from the SweepMode enum, but the labels come from _sweepModes.
            // That array needs at least as many entries as the enum, or indexing throws
            // IndexOutOfRangeException.
            for (int i = 0; i < Enum.GetValues(typeof(SweepMode)).Length; i++)
            {
                // Sweep buttons pass deselect = false, and the first one is preselected below as
                // the starting mode.
                control_sweep.Controls.Add(createSimpleButton(_sweepModes[i], i, true, sweep_settings_click, null, 12, false));
            }
            ((SA_Button)(control_sweep.Controls[0])).setSelected(true);

            trace_mods[SWEEP_ID] = control_sweep;

            _controlPanel.Controls.Add(control_sweep);

            /* Level 3 Detection Mode */
            Panel control_detector = new Panel();
            control_detector.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_detector.Location = new Point(77, 3);
            control_detector.Size = new Size(77, 381);
            control_detector.Visible = false;
            // Like the sweep loop, the count comes from the Detector enum and the labels from
            // _detectorModes, with the same length requirement.
            for (int i = 0; i < Enum.GetValues(typeof(Detector)).Length; i++)
            {
                // The first detector mode is preselected after the loop.
                control_detector.Controls.Add(createSimpleButton(_detectorModes[i], i, true, detector_settings_click, null, 12, false));
            }
            ((SA_Button)(control_detector.Controls[0])).setSelected(true);

            trace_mods[DETECT_ID] = control_detector;

            _controlPanel.Controls.Add(control_detector);

            /* Level 3 Spectrum Monitor - load / save / edit config */
            Panel control_monitor = new Panel();
            control_monitor.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_monitor.Location = new Point(77, 3);
            control_monitor.Size = new Size(77, 381);
            control_monitor.Visible = false;
            // All four monitor buttons are non-toggleable actions that share
            // monitor_settings_click.
            control_monitor.Controls.Add(createSimpleButton("LOAD\nCFG", MONITOR_LOAD_ID, false, monitor_settings_click, null, 12, false));
            control_monitor.Controls.Add(createSimpleButton("SAVE\nCFG", MONITOR_SAVE_ID, false, monitor_settings_click, null, 12, false));
            control_monitor.Controls.Add(createSimpleButton("EDIT\nCFG", MONITOR_EDIT_ID, false, monitor_settings_click, null, 12, false));
            control_monitor.Controls.Add(createSimpleButton("REPORT", MONITOR_STATS_ID, false, monitor_settings_click, null, 12, false));

            // Stored at the literal index 4 to match the SPECTRUM MONITOR button's slot.
            trace_mods[4] = control_monitor;

            _controlPanel.Controls.Add(control_monitor);

            // Stored after all trace submenus are built.
            _level3Menu[TRACE_ID] = trace_mods;
        }

        /// <summary>
        /// Initializes the Tools submenu.
        /// </summary>
        private void createToolsMenu()
        {
            // The tools panel has five category buttons.
            Panel control_tools = new ControlPanel();
            control_tools.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_tools.Location = new Point(153, 3);
            control_tools.Size = new Size(77, 381);
            control_tools.Visible = false;

            // POWER IN BAND uses a three-line label with font size 11.
            control_tools.Controls.Add(createSimpleButton("POWER\nIN\nBAND", PIB_ID, true, level_2_settings_click,
                null, 11));
            // OVERLAY is the only tools button given TAG_DISABLE_AUTO_DESELECT as its tag, and no
            // level-3 panel is stored at OVERLAY_ID, so that entry stays null.
            control_tools.Controls.Add(createSimpleButton("OVERLAY", OVERLAY_ID, true, level_2_settings_click, TAG_DISABLE_AUTO_DESELECT));
            control_tools.Controls.Add(createSimpleButton("MASK", REF_LINE_MENU_ID, true, level_2_settings_click));
            control_tools.Controls.Add(createSimpleButton("EXPORT", EXPORT_ID, true, level_2_settings_click));
            control_tools.Controls.Add(createSimpleButton("IMPORT", IMPORT_MENU_ID, true, level_2_settings_click));
            // Stored and added before the level-3 panels.
            _level2Menu[TOOLS_ID] = control_tools;

            _controlPanel.Controls.Add(control_tools);

            // One slot per tools button, filled at PIB_ID, REF_LINE_MENU_ID, EXPORT_ID and
            // IMPORT_MENU_ID.
            Panel[] tool_mods = new Panel[control_tools.Controls.Count];

            /* Level 3 modes */
            Panel control_pm_menu = new ControlPanel();
            control_pm_menu.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_pm_menu.Location = new Point(77, 3);
            control_pm_menu.Size = new Size(77, 381);
            control_pm_menu.Visible = false;
            // The first button's label is the TITLE_ON constant.
            control_pm_menu.Controls.Add(createSimpleButton(TITLE_ON, 0, true, pm_settings_click, null, 13));
            control_pm_menu.Controls.Add(createSimpleButton("BW\nAuto", 1, true, pm_settings_click, null, 13));
            // BW Manual and FREQ carry _deselectTag, so hideLevel3Menu clears their selection each
            // time the level-3 menus are hidden.
            control_pm_menu.Controls.Add(createSimpleButton("BW\nManual", 2, true, pm_settings_click, _deselectTag, 13));
            control_pm_menu.Controls.Add(createSimpleButton("FREQ", 3, true, pm_settings_click, _deselectTag, 13));
            // The power-in-band submenu is stored under the PIB button's index.
            tool_mods[PIB_ID] = control_pm_menu;

            _controlPanel.Controls.Add(control_pm_menu);

            _controlPanel.Controls.Add(null);

            Panel control_ref_line_menu = new ControlPanel();
            control_ref_line_menu.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_ref_line_menu.Location = new Point(77, 3);
            control_ref_line_menu.Size = new Size(77, 381);
            control_ref_line_menu.Visible = false;

            // REF_ENABLE_ID is both this button's slot and, by add order, its index in Controls.
            control_ref_line_menu.Controls.Add(createSimpleButton(TITLE_ON, REF_ENABLE_ID, true, ref_line_menu_click, null, 11));
           
            // SELECT MASK is the one non-toggleable button in this panel.
            control_ref_line_menu.Controls.Add(createSimpleButton("SELECT\nMASK", REF_SELECT_ID, false, ref_line_menu_click, null, 11));
            control_ref_line_menu.Controls.Add(createSimpleButton("MASK\nCENTER", REF_CENTER_ID, true, ref_line_menu_click, null, 11));
            control_ref_line_menu.Controls.Add(createSimpleButton("MASK\nLEVEL", REF_LINE_LEVEL_ID, true, ref_line_menu_click, null, 11));
            // SHOW STATUS is toggleable.
            control_ref_line_menu.Controls.Add(createSimpleButton("SHOW\nSTATUS", REF_LINE_SHOW_STATUS_ID, true, ref_line_menu_click, null, 11));
 
            //default to off
            ((SA_Button)(control_ref_line_menu.Controls[REF_LINE_SHOW_STATUS_ID])).setSelected(false);
            
            // REF_LINE_MENU_ID is the index of the MASK button.
            tool_mods[REF_LINE_MENU_ID] = control_ref_line_menu;

            _controlPanel.Controls.Add(control_ref_line_menu); 
            
            Panel control_export = new ControlPanel();
            control_export.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_export.Location = new Point(77, 3);
            control_export.Size = new Size(77, 381);
            control_export.Visible = false;
            // Every export button is a non-toggleable action on export_settings_click, placed by
            // its own ID constant.
            control_export.Controls.Add(createSimpleButton("SAVE\nIMAGE", SAVEIMAGE_ID, false, export_settings_click, null, 11));
            control_export.Controls.Add(createSimpleButton("SAVE\nSCC", SAVESCC_ID, false, export_settings_click, null, 11));
            control_export.Controls.Add(createSimpleButton("ADD\nTO\nREPORT", ADD_TO_REPORT_ID, false, export_settings_click, null, 11));
            control_export.Controls.Add(createSimpleButton("SHOW\nREPORT", SHOW_REPORT_ID, false, export_settings_click, null, 11));
            control_export.Controls.Add(createSimpleButton("NEW\nREPORT", NEW_REPORT_ID, false, export_settings_click, null, 11));
            tool_mods[EXPORT_ID] = control_export;

            _controlPanel.Controls.Add(control_export);

            Panel import_menu = new ControlPanel();
            import_menu.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            import_menu.Location = new Point(77, 3);
            import_menu.Size = new Size(77, 381);
            import_menu.Visible = false;
            // Both import buttons are non-toggleable and pass deselect = false.
            import_menu.Controls.Add(createSimpleButton("OPEN\nSCC", IMPORT_ID, false, import_menu_click, null, 11, false));
            import_menu.Controls.Add(createSimpleButton("ADD\nGPS", IMPORT_GPX_ID, false, import_menu_click, null, 11, false));
            tool_mods[IMPORT_MENU_ID] = import_menu;

            _controlPanel.Controls.Add(import_menu);


            // Stored after all tools submenus are built.
            _level3Menu[TOOLS_ID] = tool_mods;
        }

        /// <summary>
        /// Initializes the System/Settings submenu.
        /// </summary>
        private void createSettingsMenu()
        {
            // This panel is placed at y=2, one pixel higher than the other panels, and it is 470
            // tall to hold six buttons.
            Panel control_settings = new ControlPanel();
            control_settings.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_settings.Location = new Point(153, 2);
            control_settings.Size = new Size(77, 470);
            control_settings.Visible = false;

            // OPTIONS, UPDATE FW, PRESET and OFFLINE are non-toggleable, and none of them has a
            // level-3 panel, so their entries in system_mods stay null.
            control_settings.Controls.Add(createSimpleButton("OPTIONS", OPTIONS_ID, false, level_2_settings_click, null, 11, false));
            // This label uses a \r\n line break, where the other labels use \n.
            control_settings.Controls.Add(createSimpleButton("UPDATE\r\nFW", UPDATEFW_ID, false, level_2_settings_click, null, 11, false));
            // LEVEL is the only button here called with the defaults for tag, font size (11) and
            // deselect.
            control_settings.Controls.Add(createSimpleButton("LEVEL", LEVEL_SETTINGS_ID, true, level_2_settings_click));
            control_settings.Controls.Add(createSimpleButton("PRESET", PRESET_ID, false, level_2_settings_click, null, 11, false));
            control_settings.Controls.Add(createSimpleButton("OFFLINE", REALTIME_ID, false, level_2_settings_click, null, 11, false));
            // REF carries the Gain property name as its tag and opens the gain-step submenu stored
            // at REF_ID below.
            control_settings.Controls.Add(createSimpleButton("REF", REF_ID, true, level_2_settings_click, SAProperty.Gain.ToString(), 13));

            // As in the frequency menu, the level-2 panel is stored now but added to _controlPanel
            // last.
            _level2Menu[SYSTEM_ID] = control_settings;

            // One slot per settings button, filled only at LEVEL_SETTINGS_ID and REF_ID.
            Panel[] system_mods = new Panel[control_settings.Controls.Count];

            Panel control_level = new ControlPanel();
            control_level.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_level.Location = new Point(77, 3);
            // This panel and the REF panel below are the only ones in this file given a Name.
            control_level.Name = "Levels submenu";
            control_level.Size = new Size(77, 470);
            control_level.Visible = false;

            // Each level button carries its SAProperty name as its tag, so the shared
            // level_settings_click handler receives a distinct tag per button.
            control_level.Controls.Add(createSimpleButton("OFFSET", LEVEL_OFFSET_ID, true, level_settings_click, SAProperty.RefOffset.ToString(), 13));
            control_level.Controls.Add(createSimpleButton("MAX\nLEVEL", LEVEL_MAX_ID, true, level_settings_click, SAProperty.MaxLevel.ToString(), 13));
            control_level.Controls.Add(createSimpleButton("MIN\nLEVEL", LEVEL_MIN_ID, true, level_settings_click, SAProperty.MinLevel.ToString(), 13));
            control_level.Controls.Add(createSimpleButton("LNA", LNA_ID, true, level_settings_click, SAProperty.LNA.ToString(), 13));
            control_level.Controls.Add(createSimpleButton("ATT", ATTENUATION_ID, true, level_settings_click, SAProperty.Attenuation.ToString(), 13));

            system_mods[LEVEL_SETTINGS_ID] = control_level;

            _controlPanel.Controls.Add(control_level);

            Panel control_gain = new ControlPanel();
            control_gain.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            control_gain.Location = new Point(77, 3);
            control_gain.Name = "REF submenu";
            control_gain.Size = new Size(77, 381);
            control_gain.Visible = false;

            // The five gain steps are placed by the REF_PLUS_12 to REF_MINUS_12 constants and
            // carry no tag.
            control_gain.Controls.Add(createSimpleButton("+12", REF_PLUS_12, true, gain_settings_click, null, 13));
            control_gain.Controls.Add(createSimpleButton("+6", REF_PLUS_6, true, gain_settings_click, null, 13));
            control_gain.Controls.Add(createSimpleButton("DEF", REF_DEF, true, gain_settings_click, null, 13));
            control_gain.Controls.Add(createSimpleButton("-6", REF_MINUS_6, true, gain_settings_click, null, 13));
            control_gain.Controls.Add(createSimpleButton("-12", REF_MINUS_12, true, gain_settings_click, null, 13));

            system_mods[REF_ID] = control_gain;

            _controlPanel.Controls.Add(control_gain);

            // Stored before the level-2 panel is added.
            _level3Menu[SYSTEM_ID] = system_mods;

            _controlPanel.Controls.Add(control_settings);
        }

        /// <summary>
        /// Creates a text button with the specified properties.
        /// </summary>
        /// <param name="text">The main text of the button.</param>
        /// <param name="index">The index on the vertical axis.</param>
        /// <param name="toggleable">Whether the button is toggleable or instantaneous.</param>
        /// <param name="handler">The handler that reacts to the Click action.</param>
        /// <param name="tag">The string tag of the button.</param>
        /// <param name="fontSize">The font size of the text.</param>
        /// <param name="deselect">Whether the button allows deselecting</param>
        /// <returns>A button with the specified settings.</returns>
        private SA_Button createSimpleButton(string text, int index, bool toggleable,
            EventHandler handler, string tag = null, float fontSize = 11, bool deselect = true)
        {
            // The button is created before its position is computed, so every slot is a multiple
            // of a new SA_Button's default height.
            SA_Button button = new SA_Button();

            button.BackgroundHover = Resources.btn_empty_hover;
            button.BackgroundIdle = Resources.btn_empty_idle;
            button.BackgroundPressed = Resources.btn_empty_down;
            button.BackgroundSelected = Resources.btn_empty_selected;
            // This flag comes straight from the caller and defaults to true when omitted.
            button.DeselectAllowed = deselect;
            // A new Font is built for every button, from FontSemiBold at the requested point size.
            button.Font = new Font(FontSemiBold, fontSize, GraphicsUnit.Point);
            button.Tag = tag;
            // Buttons stack from y=0. With the 76-pixel rows noted for the RBW panel, index 3
            // lands at y=228.
            button.Location = new Point(0, index * button.Height);
            button.Togglable = toggleable;
            button.Text = text;
            // The handler is wrapped in a new EventHandler and subscribed once; each button gets
            // its own subscription.
            button.Click += new EventHandler(handler);

            return button;
        }

        /// <summary>
        /// Creates a button with an icon.
        /// </summary>
        private SA_Button createIconButton(int index, bool toggleable, EventHandler handler,
            string tag, Image iconIdle, Image iconSelected, bool deselect = true)
        {
            // Icon buttons share the text button's backgrounds but set icons instead of text and
            // font.
            SA_Button button = new SA_Button();

            button.BackgroundHover = Resources.btn_empty_hover;
            button.BackgroundIdle = Resources.btn_empty_idle;
            button.BackgroundPressed = Resources.btn_empty_down;
            button.BackgroundSelected = Resources.btn_empty_selected;
            button.IdleIcon = iconIdle;
            button.SelectedIcon = iconSelected;
            button.DeselectAllowed = deselect;
            button.Tag = tag;
            // Placed by slot index in the same way as text buttons.
            button.Location = new Point(0, index * button.Height);
            button.Togglable = toggleable;
            button.Click += new EventHandler(handler);

            return button;
        }

        /// <summary>
        /// Creates a button with an image-based text.
        /// </summary>
        private SA_Button createMarkerButton(string text, int index, bool toggleable,
            EventHandler handler, Image overlay)
        {
            // Marker buttons use a fixed 22-point font and a single overlay image, and they always
            // allow deselecting.
            SA_Button button = new SA_Button();

            button.BackgroundHover = Resources.btn_empty_hover;
            button.BackgroundIdle = Resources.btn_empty_idle;
            button.BackgroundPressed = Resources.btn_empty_down;
            button.BackgroundSelected = Resources.btn_empty_selected;
            button.OverlayImages = new Image[] { overlay };
            button.DeselectAllowed = true;
            button.Font = new Font(FontSemiBold, 22, GraphicsUnit.Point);

            // Indexes 0–4 fill the left column. From 5 on, a button moves to a second column one
            // pixel right of the first, and its row restarts at 0. For example, index 7 goes to x
            // = Width + 1 and row 2.
            if (index >= 5)
            {
                button.Location = new Point(button.Width + 1, (index - 5) * button.Height);
            }
            else
            {
                button.Location = new Point(0, index * button.Height);
            }

            button.Togglable = toggleable;
            button.Text = text;
            button.Click += new EventHandler(handler);

            return button;
        }

        //---------------------------------------------------
        /// <summary>
        /// Called whenever a unit is changed.  
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void change_unit_click(object sender, EventArgs e)
        {
            // Each branch acts only if the clicked button's text equals the enum name of its unit.
            if (sender.Equals(btn_ghz))
            {
                if (btn_ghz.Text == FrequencyUnit.GHz.ToString())
                {    
                    // The edit value is rescaled only when the other unit was selected, so
                    // clicking the unit that is already active changes nothing. The factors 1000
                    // and 0.001 are reciprocals of each other.
                    SA.Unit = FrequencyUnit.GHz;
                    if (btn_mhz.IsSelected)
                    {
                        _spectrumPanel.changeValueInEditUnit(1000f);
                    }
                    
                    // The other unit button is cleared so that only one unit stays selected.
                    btn_mhz.setSelected(false);
                }
            }

            else if (sender.Equals(btn_mhz))
            {
                if (btn_mhz.Text == FrequencyUnit.MHz.ToString())
                {
                    SA.Unit = FrequencyUnit.MHz;
                    if (btn_ghz.IsSelected)
                    {
                        _spectrumPanel.changeValueInEditUnit(0.001f);
                    }

                    btn_ghz.setSelected(false);
                }
            }
            // This runs on every call, including when neither unit branch matched.
            _spectrumPanel.applyValueInEdit();
        }

        /// <summary>
        /// Hides the Level 3 menu.
        /// </summary>
        private void hideLevel3Menu()
        {
            // Entries of _level3Menu may be null, and so may slots inside each array; both are
            // skipped.
            foreach (Panel[] level3Array in _level3Menu)
            {
                if (level3Array != null)
                {
                    foreach (Panel panel in level3Array)
                    {
                        if (panel != null)
                        {
                            // Every level-3 panel is hidden, not just the visible one.
                            panel.Visible = false;
                            // The foreach casts every child to SA_Button. All panels built in this
                            // file hold only SA_Buttons; any other control added to them would
                            // make this loop throw InvalidCastException.
                            foreach (SA_Button button in panel.Controls)
                            {
                                // Only buttons tagged with _deselectTag are cleared, such as BW
                                // Manual and FREQ in the power-in-band menu; all other buttons
                                // keep their selection across hides.
                                if ((button.Tag != null) && (button.Tag.Equals(_deselectTag)))
                                {
                                    button.setSelected(false);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
