/*
 * Handles clicks on the analyzer window's menu buttons: reference line, import, report, markers,
 * power measurement, sampling, hold, sweep, detector, monitoring, gain, level and imported-file
 * navigation. Most handlers find the clicked SA_Button by its index in its parent panel and treat
 * !IsSelected as the state the click switches on. They write settings into SA and _spectrumPanel,
 * and point PropertyInEdit at the value being typed in. Then setValueInput, setUnitButtons and
 * manageResize adjust the input area. The sweep handler disables its buttons and starts a timer,
 * and idleTimer_Tick turns them back on through Invoke.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Timers;

using System.Threading;

using System.Drawing;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
	public partial class SAMainWnd : System.Windows.Forms.Form
	{
	/// <summary>
	/// <para>Event Handler for Reference Line Menu button object </para>
	/// <para>Pass <See cref="SA_Button"/> as sender</para>
	/// <para>Its index within the parent panel is expected to be one of <see cref="REF_ENABLE_ID"/>, <see cref="REF_SELECT_ID"/>, <see cref="REF_LINE_LEVEL_ID"/>, <see cref="REF_CENTER_ID"/>, <see cref="REF_LINE_SHOW_STATUS_ID"/> values.</para>
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
		private void ref_line_menu_click(object sender, EventArgs e) 
		{
            // The clicked button's position in its parent panel chooses the action, so the REF_*
            // constants must match the panel's control order.
            int index = (((Control)sender).Parent.Controls.IndexOf((Control)sender));
            SA_Button refButton = (SA_Button)sender;

            // Every click first turns unit buttons on, turns value input off and ends any edit;
            // each branch below turns back on only what it needs.
            setUnitButtons(true);
            setValueInput(false);
            this._spectrumPanel.PropertyInEdit = SAProperty.None;

            // Enable toggles the reference line; level, center and status buttons are cleared
            // first so no edit stays active.
            if (index == REF_ENABLE_ID)
            {
            	((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID]).setSelected(false);
				((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID]).setSelected(false);
                ((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID]).setSelected(false);
                // With no reference line yet, selectMask is asked to provide one; if RefLine is
                // still null afterwards, the enable button is cleared.
                if (SA.RefLine == null)
                {
                    selectMask();
                    if (SA.RefLine == null)
                    {
                        ((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_ENABLE_ID]).setSelected(false);
                    }
                }
                else if (!SA.RefLine.Visible)
                {
                    // A line that exists but is hidden is shown again with setMask(true), and the
                    // status button is resynced to the panel's ShowMaskStatus flag.
                    SA.setMask(true);
                    ((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_ENABLE_ID]).setSelected(false);
                    ((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID]).setSelected(this._spectrumPanel.ShowMaskStatus);
                }
                else
                {
                    // A visible line is hidden with setMask(false) and its status button cleared.
                    SA.setMask(false);
                    ((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_ENABLE_ID]).setSelected(true);
                    ((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID]).setSelected(false);
                }
            }
            else if (index == REF_SELECT_ID)
            {
            	// Select only calls selectMask and keeps the reset state set above.
            	selectMask();
            }
            else if (index == REF_CENTER_ID && !refButton.IsSelected)
            {
            	((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID]).setSelected(false);
				// Center frequency editing starts only when the button was not selected; clicking
				// it again leaves the reset state, which ends the edit.
				setValueInput(true);
            	this._spectrumPanel.PropertyInEdit = SAProperty.RefLineFreq;
            }
            else if (index == REF_LINE_LEVEL_ID && !refButton.IsSelected)
            {
				((SA_Button)this._level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID]).setSelected(false);
				// Level editing works like center editing, but the unit buttons are also turned
				// off after value input is enabled.
				this._spectrumPanel.PropertyInEdit = SAProperty.RefLineLevel;
				setValueInput(true);
				setUnitButtons(false);
            }
            else if (index == REF_LINE_SHOW_STATUS_ID)
			{
				// ShowMaskStatus becomes the inverse of the button's current IsSelected.
				this._spectrumPanel.ShowMaskStatus = !refButton.IsSelected;     
			}	
			
			// Runs after every branch, because each one may have shown or hidden input controls.
			manageResize();
		}

		/// <summary>
		/// Calls importScc or importGPS
		/// </summary>
		/// <param name="sender">
		/// Pass <See cref="SA_Button"/> as sender
		/// </param>
		/// <param name="e"></param>
		private void import_menu_click(object sender, EventArgs e) 
		{
		    // The index picks between the .scc import and the GPX import.
		    int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));
            
            if (id == IMPORT_ID)
            {
                /// Import .scc files into a spectrum analyzer overlay
                this.importScc();
                // The view switches to imported mode only when at least one file was imported. The
                // device gets a stop command, the overlay is cleared, realtime status goes off and
                // the default GUI state is restored.
                if (this.SA.TotalImportCount > 0)
                {
                    // Text command ending in CR LF, sent through sendCmd.
                    this.SA.sendCmd("stop\r\n");  

                    /// Stop the overlay
                    this.SA.Overlay = null;
                    this.SA.ImportedMode = true;
                    this.setRealtimeStatus(false);
                    this.setDefaultGuiState();
                }
            }
            else if (id == IMPORT_GPX_ID)
            {
            	/// Load a GPS .gpx track from a file onto the system
                this.importGPS();
            }
        }

		/// <summary>
		/// Builds a new report in _report, replacing any existing one, with a template picked by
		/// the user from TEMPLATE_DIR or a null template.
		/// </summary>
		private void createNewReport()
		{
	    	String templateFile = null;
	    	
	        try
	        {
	            OpenFileDialog selDlg = new OpenFileDialog();
	            if (!Directory.Exists(TEMPLATE_DIR))
                {
                    try
                    {
                        // A failed creation is ignored here; GetFiles on the missing directory
                        // then throws into the outer catch, which gives a null template.
                        Directory.CreateDirectory(TEMPLATE_DIR);
                    }
                    catch { }
                }
                // The dialog appears only when the template folder holds at least one file; cancel
                // leaves templateFile null.
                if (new DirectoryInfo(TEMPLATE_DIR).GetFiles().Length != 0)
                {
    		        selDlg.Title = "Select Report Template File (Cancel to use default template)";
    		        selDlg.InitialDirectory = TEMPLATE_DIR;
    		        selDlg.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
    		        selDlg.Multiselect = false;
    		        if (selDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
    		        {
    		            templateFile = selDlg.FileName;
    		        }
                }
	        }
	        catch
	        {
	        	templateFile = null;
	        }
	        // Runs whether or not the dialog or directory steps failed, so a report object always
	        // results unless SMR itself throws.
	        this._report = new SMR("Spectrum Report", templateFile);
		}

        /// <summary>
        /// Save image and save .scc return at once. The add, show and new report branches work on
        /// _report.
        /// </summary>
        private void export_settings_click(object sender, EventArgs e) 
        {
            int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));
            
            if (id == SAVEIMAGE_ID)
            {
                this.saveImage();
                return;
            }
            if (id == SAVESCC_ID)
            {
                this.saveScc();
                return;
            }
            if (id == ADD_TO_REPORT_ID)
            {  
            	// The report is created lazily on the first add.
            	if (this._report == null)
            	{
            		createNewReport();
            	}
		        
		        // Sites are keyed by the active import's file name; a non-null result means this
		        // file was already added.
		        SMR_SITE addedSite = this._report.getSite(this.SA.ActiveImport.FileName);
		        bool forceAdd = false;
		        if (addedSite != null)
		        {
		        	// For a duplicate, Yes here makes a separate entry. No leads to a second
		        	// question: Yes updates the existing site, No aborts.
		        	if (MessageBox.Show("Selected site already is in report. Do you want to create another report entry using this site?", "New Report Site", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
		        	{
		        		forceAdd = true;
		        		addedSite = null;
		        	}
		        	if (!forceAdd && (MessageBox.Show("Selected site already is in report. Do you want to update report contents, for this site?", "Site Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No))
		        	{
		        		return;
		        	}
		        }

		        String key = this.SA.ActiveImport.FileName;
		        if (forceAdd)
		        {
		        	// Finds the first free key by prefixing "(i)". If "a.scc" and "(1)a.scc"
		        	// exist, i=1 is taken and i=2 gives "(2)a.scc".
		        	int i = 1;
		        	while(true)
		        	{
		        		String newKey = "(" + i + ")" + key;
		        		if (this._report.getSite(newKey) == null)
		        		{
		        			key = newKey;
		        			break;
		        		}
		        		i++;
		        	}
		        }
		        if (addedSite == null)
		        {
		        	// New site: the image is rendered from the import's timestamp and coordinates,
		        	// then the site is fetched back by key so the fields below can be filled.
		        	this._report.addSite(key, this.SA.ActiveImport.DateModified, this._spectrumPanel.getSpectrumImageForFile(this.SA.ActiveImport.DateModified.ToString(), this.SA.ActiveImport.Latitude, this.SA.ActiveImport.Longitude, this.SA.ActiveImport.Altitude), "", this.SA.ActiveImport);
		        	addedSite = this._report.getSite(key);
		        }
		        else
		        {
		        	// An existing site only gets a new image here; its fields are overwritten
		        	// below.
		        	addedSite.Image = this._spectrumPanel.getSpectrumImageForFile(this.SA.ActiveImport.DateModified.ToString(), this.SA.ActiveImport.Latitude, this.SA.ActiveImport.Longitude, this.SA.ActiveImport.Altitude);
		        }

		        // Marker 0 supplies level (Y) and frequency (X, formatted by getFreqStringMhz);
		        // with no marker both fields are written as empty strings, so each field is set
		        // either way.
		        if (this._spectrumPanel.Markers[0].Type != Marker.None)
		        {
		        	addedSite.setFieldValue(ReportObjectField.Level.ToString(), this._spectrumPanel.Markers[0].LocationOnSpectrum.Y.ToString());
			        addedSite.setFieldValue(ReportObjectField.MarkerFreq.ToString(), this.SA.getFreqStringMhz(this._spectrumPanel.Markers[0].LocationOnSpectrum.X, false));
		        }
		        else
		        {
		        	addedSite.setFieldValue(ReportObjectField.Level.ToString(), "");
		        	addedSite.setFieldValue(ReportObjectField.MarkerFreq.ToString(), "");
		        }
		        
		        // Coordinates are written only when both latitude and longitude are not NaN.
		        // InvariantCulture keeps '.' as the decimal separator on every locale.
		        if (!double.IsNaN(this.SA.ActiveImport.Latitude) && !double.IsNaN(this.SA.ActiveImport.Longitude))
		        {
		        	addedSite.setFieldValue(ReportObjectField.Latitude.ToString(), this.SA.ActiveImport.Latitude.ToString(CultureInfo.InvariantCulture));
			        addedSite.setFieldValue(ReportObjectField.Longitude.ToString(), this.SA.ActiveImport.Longitude.ToString(CultureInfo.InvariantCulture));
		        }
		        else
		        {
		        	addedSite.setFieldValue(ReportObjectField.Latitude.ToString(), "");
			        addedSite.setFieldValue(ReportObjectField.Longitude.ToString(), "");
		        }
		        // Altitude is checked on its own, so it can be present without coordinates.
		        if (!double.IsNaN(this.SA.ActiveImport.Altitude))
		        {
		        	addedSite.setFieldValue(ReportObjectField.Altitude.ToString(), this.SA.ActiveImport.Altitude.ToString(CultureInfo.InvariantCulture));
		        }
		        else
		        {
			        addedSite.setFieldValue(ReportObjectField.Altitude.ToString(), "");
		        }
		        addedSite.setFieldValue(ReportObjectField.Device.ToString(), this.SA.ActiveImport.getDeviceInfoString());
		        
		        // The confirmation message names the key actually used, including any "(i)"
		        // prefix.
		        this.SA.TemporaryMessage = new Object[]{TelnoZa.FormatTmpMsg("{0} added to report", key), 1000};
		        return;
            }
            /// Show Report
            if (id == SHOW_REPORT_ID)
            {
        		// Nothing happens without a report; otherwise createReport renders into TEMP_DIR
        		// and the result is shown in a modal preview.
        		if (this._report != null)
	            {
		            String report = this._report.createReport(TEMP_DIR);
		            SM_Report_Preview preview = new SM_Report_Preview(this._report, report, this.SA);
		            preview.ShowDialog();
	            }
            }
            /// Create new report
            else if (id == NEW_REPORT_ID)
            {
	            // With no report this does nothing; an existing report is replaced only after the
	            // user confirms.
	            if (this._report != null)
	            {
	            	if (MessageBox.Show("Do you want to discard existing report and create new empty report?", "New Report", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
		        	{
		            	createNewReport();
	            	}
	            }
            }
        }
        
		private void marker_settings_click(object sender, EventArgs e) 
		{
			// Marker index from the button Tag: the first character is dropped, the rest parsed
			// and one subtracted, so a one-character prefix followed by 2 gives index 1.
			int id  = Convert.ToInt32(((SA_Button)sender).Tag.ToString().Substring(1)) - 1;
            // Position within this marker's panel; the comment below lists what each position
            // means.
            int buttonIndex = (((Control)sender).Parent.Controls.IndexOf((Control)sender));

            this.setValueInput(false);

            // The clicked button performs its action and the others are deselected, with
            // exceptions for the delta button.
            for (int i = 0; i < ((Control)sender).Parent.Controls.Count; i++)
			{     
				if (i == buttonIndex)
				{
    				if (buttonIndex == 0)
					{
    					//Zero = Max; One = Min; Two = Freq; Three = < > ; Four = Del
    					this._spectrumPanel.Markers[id].set(Marker.MAX); 
                        // Casting id+1 maps marker 0 to the SAProperty member with value 1, so
                        // this depends on the enum's numeric order.
                        this._spectrumPanel.PropertyInEdit = (SAProperty)(id + 1);
					}
					else if (buttonIndex == 1)
					{
						this._spectrumPanel.Markers[id].set(Marker.MIN);
                        this._spectrumPanel.PropertyInEdit = (SAProperty)(id + 1);
					}
					else if (buttonIndex == 2)
					{
						// An unplaced marker (Point.Empty) or one outside Start..End is moved to
						// the center frequency. With start 100 and end 200, X=250 becomes
						// (int)CenterFrequency with Y 0.
						if ((this._spectrumPanel.Markers[id].LocationOnSpectrum == Point.Empty) || (this._spectrumPanel.Markers[id].LocationOnSpectrum.X  < SA.StartFrequency) 
							|| (this._spectrumPanel.Markers[id].LocationOnSpectrum.X > this.SA.EndFrequency))
						{
							this._spectrumPanel.Markers[id].LocationOnSpectrum = new Point((int)SA.CenterFrequency, 0);	
						}
						
						// With a trace buffer the marker is set at its frequency using the
						// buffer's points and the frequency step; without one only its type
						// changes.
						if (this._spectrumPanel.Buffer != null)
						{
    					    this._spectrumPanel.Markers[id].set(Marker.FREQ, this._spectrumPanel.Markers[id].LocationOnSpectrum.X, this._spectrumPanel.Buffer.Points, (int)this.SA.FrequencyStep);  
						}
						else
						{
							this._spectrumPanel.Markers[id].set(Marker.FREQ);  
						}
						this._spectrumPanel.PropertyInEdit = (SAProperty)(id + 1);
						
                        // The sign button is shown only for delta markers in frequency mode.
                        btn_change_sign.Visible = this._spectrumPanel.Markers[id].Delta;
                        setValueInput(true);
					}
					else if ((buttonIndex == 3) && (id > 0))
					{
                        // Button 3 toggles Delta for every marker except marker 0; delta is the
                        // inverse of the button's IsSelected. Value input reopens only for
                        // frequency markers.
                        this._spectrumPanel.Markers[id].Delta = !((SA_Button)this._level3Menu[MARKER_ID][id].Controls[i]).IsSelected; 
                        btn_change_sign.Visible = this._spectrumPanel.Markers[id].Delta;
                        if (this._spectrumPanel.Markers[id].Type == Marker.FREQ)
                        {
                            setValueInput(true);
                            this._spectrumPanel.PropertyInEdit = (SAProperty)(1 + id);
                        }
					}
					else if ((buttonIndex == 4) || ((buttonIndex == 3) && (id == 0))) 
					{
						this._spectrumPanel.Markers[id].set(Marker.None); 
						this._spectrumPanel.PropertyInEdit = (SAProperty)(id + 1);
					}
				}
				else
				{
					// A delta click on markers 1 and up deselects nothing. Other clicks deselect
					// the other buttons but spare button 3 on those markers, so delta survives
					// type changes.
					if ((buttonIndex != 3) || (id == 0))
					{
    					if ((i != 3) || (id == 0))
						{
							((SA_Button)this._level3Menu[MARKER_ID][id].Controls[i]).setSelected(false); 
						}		
					}
				}

                // Checked on every pass; any marker type other than FREQ hides the sign button.
                if (this._spectrumPanel.Markers[id].Type != Marker.FREQ)
                {
                    btn_change_sign.Visible = false;
                }
			}
			
			// Runs after the loop because value input may have been shown or hidden.
			manageResize();
		}



		private void pm_settings_click(object sender, EventArgs e) 
		{
			int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));
            SA_Button btn = (SA_Button)sender;
            // While an overlay is active the button is kept selected and no setting changes.
            if (this.SA.Overlay != null)
            {
            	btn.setSelected(true);
            	return;
            }
            if (id == 0)
            {
                // Button 0 turns PM on or off. When turning on, PM_Mode chooses the edit: 0 edits
                // bandwidth and selects button 2, otherwise frequency is edited and button 3
                // selected.
                this._spectrumPanel.PM = (!btn.IsSelected);    
                if (!btn.IsSelected)
                {
                	if (this._spectrumPanel.PM_Mode == 0)
                	{
                		this._spectrumPanel.PropertyInEdit = SAProperty.PMBW;
                		((SA_Button)((Control)sender).Parent.Controls[id + 2]).setSelected(true);
                	}
                	else
                	{
                		this._spectrumPanel.PropertyInEdit = SAProperty.PMFreq;
                		((SA_Button)((Control)sender).Parent.Controls[id + 3]).setSelected(true);
                	}
                    setValueInput(true);
                }
            }
            else if (id == 1)
            {
                // Convert.ToInt32 maps the inverted selection to mode 0 or 1. Mode 0 edits
                // bandwidth; mode 1 edits frequency and also turns PM on if button 0 was off.
                this._spectrumPanel.PM_Mode = Convert.ToInt32(!btn.IsSelected);
                if (this._spectrumPanel.PM_Mode == 0)
                {
                	this._spectrumPanel.PropertyInEdit = SAProperty.PMBW;
                    ((SA_Button)((Control)sender).Parent.Controls[id + 1]).Togglable = true;
                    ((SA_Button)((Control)sender).Parent.Controls[id + 1]).setSelected(true);
                    ((SA_Button)((Control)sender).Parent.Controls[id + 2]).setSelected(false);
                }
                else
                {
                    this._spectrumPanel.PropertyInEdit = SAProperty.PMFreq; 
                    ((SA_Button)((Control)sender).Parent.Controls[id + 2]).setSelected(true);
                    ((SA_Button)((Control)sender).Parent.Controls[id + 1]).setSelected(false);  
                    
                    if (!((SA_Button)((Control)sender).Parent.Controls[0]).IsSelected)
                    {
                        ((SA_Button)((Control)sender).Parent.Controls[0]).setSelected(true);
                        this._spectrumPanel.PM = true;
                    }
                }
                setValueInput(true);
            }
            else if (id == 2)
            {
                // Selecting button 2 forces mode 0 and bandwidth editing, turns PM on if needed
                // and clears buttons 1 and 3. Deselecting only ends editing.
                if (!btn.IsSelected)
                {
                	btn.Togglable = true;
                    this._spectrumPanel.PM_Mode = 0; 
                    this._spectrumPanel.PropertyInEdit = SAProperty.PMBW;
                    setValueInput(true);

                    if (!((SA_Button)((Control)sender).Parent.Controls[0]).IsSelected)
                    {
                        ((SA_Button)((Control)sender).Parent.Controls[0]).setSelected(true);
                        this._spectrumPanel.PM = true;
                    }
                    ((SA_Button)((Control)sender).Parent.Controls[id-1]).setSelected(false);
                    ((SA_Button)((Control)sender).Parent.Controls[id+1]).setSelected(false);
                }
                else
                {
                	this._spectrumPanel.PropertyInEdit = SAProperty.None;
                    setValueInput(false);
                }
            }
            else if (id == 3)
            {
                // Button 3 edits frequency without changing PM_Mode; button 2 is cleared in both
                // cases.
                if (!btn.IsSelected)
                {
                    this._spectrumPanel.PropertyInEdit = SAProperty.PMFreq;
                    setValueInput(true);

                    if (!((SA_Button)((Control)sender).Parent.Controls[0]).IsSelected)
                    {
                        ((SA_Button)((Control)sender).Parent.Controls[0]).setSelected(true);
                        this._spectrumPanel.PM = true;
                    }
                }
                else
                {
                	this._spectrumPanel.PropertyInEdit = SAProperty.None;
                    setValueInput(false);
                }
                ((SA_Button)((Control)sender).Parent.Controls[id-1]).setSelected(false); 
            }
            
            // Runs after each PM branch that got past the overlay check.
            manageResize();
        }


		/// <summary>
		/// Sample count buttons form a single-choice group.
		/// </summary>
		private void sample_settings_click(object sender, EventArgs e) 
		{
            int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));
            SA_Button btn = (SA_Button)sender;

            for (int i = 0; i < ((Control)sender).Parent.Controls.Count; i++)
			{    
				if (i == id)
				{
					if (!btn.IsSelected)
					{	
						// sampleCntValues is indexed by button position; deselecting the active
						// button returns SampleCount to 1.
						this.SA.SampleCount = this.SA.sampleCntValues[id];
					}
					else
					{
						this.SA.SampleCount = 1;
					}
				}
				else
				{
					((SA_Button)((Control)sender).Parent.Controls[i]).setSelected(false); 
				}
			}
			// Selecting a sample count calls disableHoldMode, and hold_settings_click calls
			// disableAveraging in turn.
			disableHoldMode();
		}
		
		private void hold_settings_click(object sender, EventArgs e) 
		{
			int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));
            SA_Button btn = (SA_Button)sender;

            for (int i = 0; i < ((Control)sender).Parent.Controls.Count; i++)
			{    
				if (i == id)
				{
					if (!btn.IsSelected)
					{			
						// The button position is cast straight to ValueHoldMode, so the panel
						// order must match the enum values.
						this.SA.HoldMode = (ValueHoldMode)id;
					}
					else
					{
						this.SA.HoldMode = ValueHoldMode.None;
					}
				}
				else
				{
					((SA_Button)((Control)sender).Parent.Controls[i]).setSelected(false); 
				}
			}
			
			disableAveraging();
		}
		
		
		private void sweep_settings_click(object sender, EventArgs e) 
		{
			int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));

            for (int i = 0; i < ((Control)sender).Parent.Controls.Count; i++)
			{    
				if (i == id)
				{
					// The mode is set from the button index each time, with no deselect case.
					this.SA.SweepMode = (SweepMode)id;
				}
				else
				{
					((SA_Button)((Control)sender).Parent.Controls[i]).setSelected(false); 
				}
			}
			
            // The three sweep buttons stay disabled until idleTimer_Tick turns them back on.
            this._level3Menu[TRACE_ID][SWEEP_ID].Controls[0].Enabled = false;
            this._level3Menu[TRACE_ID][SWEEP_ID].Controls[1].Enabled = false;
            this._level3Menu[TRACE_ID][SWEEP_ID].Controls[2].Enabled = false;
            timeOfLastActivity = System.DateTime.Now;
            // A new timer is made per click and not stored; its own tick stops and disposes it.
            System.Timers.Timer workTimer = new System.Timers.Timer();
            workTimer.Interval = 800;
            workTimer.Elapsed += new ElapsedEventHandler(this.idleTimer_Tick);
            workTimer.Start();
            // Set again after Start, so the 800 ms wait counts from the moment the timer is
            // running.
            timeOfLastActivity = DateTime.Now;
		}

		
		private void detector_settings_click(object sender, EventArgs e) 
		{
            int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));

            for (int i = 0; i < ((Control)sender).Parent.Controls.Count; i++)
			{    
				if (i == id)
				{
					// The index is cast to Detector, so button order must follow the enum.
					this.SA.Detect_mode = (Detector)id;
				}
				else
				{
					((SA_Button)((Control)sender).Parent.Controls[i]).setSelected(false); 
				}
			}
		}

        private void monitor_settings_click(object sender, EventArgs e)
        {
            int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));

            if (id == MONITOR_LOAD_ID)
            {
            	// Loads an .smmc file from WORKING_DIR. If FromFile throws, the error is shown, sm
            	// stays null and nothing is applied.
            	OpenFileDialog ofd = new OpenFileDialog();
            	ofd.InitialDirectory = WORKING_DIR;
		        ofd.Multiselect = false;
		        ofd.Filter = AppRes.AppName + " Monitoring Configuration(*.smmc)|*.smmc";
		        if (ofd.ShowDialog() == DialogResult.OK)
		        {
		        	SpectrumMonitor sm = null;
		        	try
		        	{
		            	sm = SpectrumMonitor.FromFile(this.SA, ofd.FileName, null);
		        	}
		        	catch (Exception ex)
		        	{
		        		MessageBox.Show("Failed to import monitoring mode settings! Error = " + ex.Message.ToString(), "Monitoring Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		        	}
		            if (sm != null)
		            {
		            	sm.applyToSA(this._spectrumPanel);
		            }
		        }
            }
            else if (id == MONITOR_SAVE_ID)
            {
            	// PM frequency and bandwidth are passed only when PM is on; otherwise -1 goes in
            	// for both.
            	SpectrumMonitor sm = SpectrumMonitor.FromSM(this.SA, this._spectrumPanel.Markers, this._spectrumPanel.PM ? this._spectrumPanel.PMFreq : -1, this._spectrumPanel.PM ? this._spectrumPanel.PMBw : -1);
            	SaveFileDialog dlg = new SaveFileDialog();
				dlg.InitialDirectory = WORKING_DIR;
				dlg.Filter = "Spectrum Manger Monitoring Configuration|*.smmc";
		        dlg.FilterIndex = 0;

		        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
		        {
		        	// The configuration is built before the dialog and dropped if the user
		        	// cancels.
		        	sm.saveConfig(dlg.FileName);
		        }
            }
            else if (id == MONITOR_EDIT_ID)
            {
            	// Modal editor working on the live SA and spectrum panel.
            	SMMC_Editor sme = new SMMC_Editor(this.SA, this._spectrumPanel);
            	sme.ShowDialog();
            }
            else if (id == MONITOR_STATS_ID)
            {
            	// Opens the monitoring results page at ResultsDir\MONITORING_ followed by
            	// StartTime in SCC_FORMAT and .html. Any Process.Start failure is ignored, and
            	// nothing runs with no monitor.
            	if (this.SA.monitor != null)
            	{
            	    try
            	    {
            		    Process.Start(this.SA.monitor.ResultsDir + "\\MONITORING_" + this.SA.monitor.StartTime.ToString(SpectrumMonitor.SCC_FORMAT) + ".html");
            	    }
            	    catch { }
            	}
            }
        }

		private void gain_settings_click(object sender, EventArgs e) 
		{
            int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));
            for (int i = 0; i < ((Control)sender).Parent.Controls.Count; i++)
			{    
				if (i == id)
				{
					// The plus-named buttons give negative Gain and the minus-named ones positive
					// (REF_PLUS_12 gives -12, REF_MINUS_12 gives 12). An unmatched index leaves
					// Gain unchanged.
					if (id == REF_PLUS_12) 
					{ 
						this.SA.Gain = -12; 
					}  	
					else if (id == REF_PLUS_6) 
					{ 
						this.SA.Gain = -6; 
					} 	
					else if (id == REF_DEF) 
					{
						this.SA.Gain = 0; 
					} 	
					else if (id == REF_MINUS_6) 
					{ 
						this.SA.Gain = 6; 
					} 
					else if (id == REF_MINUS_12) 
					{ 
						this.SA.Gain = 12; 
					} 
				}
				else
				{
					((SA_Button)((Control)sender).Parent.Controls[i]).setSelected(false); 
				}
			}
		}
		
		
		private void level_settings_click(object sender, EventArgs e) 
		{
            int id = (((Control)sender).Parent.Controls.IndexOf((Control)sender));
            SA_Button btn = (SA_Button)sender;    
            if (!btn.IsSelected)
            {
            	// The Tag must hold an SAProperty member name; Enum.Parse throws for any other
            	// text. Deselecting ends editing.
            	this._spectrumPanel.PropertyInEdit = (SAProperty)Enum.Parse(typeof(SAProperty), btn.Tag.ToString());
            }
            else
            {
            	this._spectrumPanel.PropertyInEdit = SAProperty.None;
            }

            for (int i = 0; i < ((Control)sender).Parent.Controls.Count; i++)
			{    
				if (i == id)
				{
					// LNA toggles on SA.Lna's current value (0 to 1, or back to 0), not on
					// IsSelected, and mirrors it into LNAbool.
					if (id == LNA_ID)
					{
						if (this.SA.Lna == 0)
						{
							this.SA.Lna = 1;
							_spectrumPanel.LNAbool = true;
						}
						else
						{
							((SA_Button)((Control)sender).Parent.Controls[i]).setSelected(false); 
							this.SA.Lna = 0;
							_spectrumPanel.LNAbool = false;
						}
						manageResize();
					}
					else
					{
					    // Units show when nothing is in edit; the value input shows when a
					    // property is.
					    setUnitButtons(_spectrumPanel.PropertyInEdit == SAProperty.None);
					    setValueInput(_spectrumPanel.PropertyInEdit != SAProperty.None);
					    manageResize();
					}
				}
				else
				{
					((SA_Button)((Control)sender).Parent.Controls[i]).setSelected(false); 
				}
			}
			// The loop clears every button it did not click, LNA included, so the LNA button is
			// resynced here to SA.Lna.
			if (this.SA.Lna == 0)
			{
				((SA_Button)btn.Parent.Controls[LNA_ID]).setSelected(false, true);
		    }
			else
			{
				((SA_Button)btn.Parent.Controls[LNA_ID]).setSelected(true, true);
			}
		}

		private void btn_enter_Click(object sender, EventArgs e) 
		{
			// Resizes first, then commits the typed value to whatever PropertyInEdit names.
			manageResize();
    		this._spectrumPanel.applyValueInEdit();
    	}
		
		/// <summary>
		/// Event Handler for Import Menu preivous file button click
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void previousFileClick(object sender, EventArgs e)
		{
			if (this.SA != null)
			{
                // Step back one imported file, then refresh info, PM frequency, edit state and
                // markers for the new file.
                this.SA.changeActiveFile(-1);
			    setImportInfo();

			    // PM frequency follows the new file's center frequency.
			    this._spectrumPanel.PMFreq = (int)this.SA.CenterFrequency;

			    // Assigning PropertyInEdit to itself runs its setter again after the file change.
			    this._spectrumPanel.PropertyInEdit = this._spectrumPanel.PropertyInEdit;

			    markerFromScc();
			}
		}

		/// <summary>
		/// Event Hander for Import Menu next file button click
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void nextFileClick(object sender, EventArgs e)
		{
			if (this.SA != null)
			{
                // Same as previousFileClick, but steps forward one file.
                this.SA.changeActiveFile(1);
			    setImportInfo();
			    
			    this._spectrumPanel.PMFreq = (int)this.SA.CenterFrequency;
			    this._spectrumPanel.PropertyInEdit = this._spectrumPanel.PropertyInEdit;

                markerFromScc();
			}
		}

		private void markerFromScc()
		{
            if (this.SA.ActiveImport != null)
            {
                // Marker 0 is set from the file only when its frequency lies in Start..End
                // inclusive. Otherwise it is removed, and button 3 (delete, for marker 0) is
                // selected.
                if (this.SA.ActiveImport.MarkerFrequency >= this.SA.StartFrequency && this.SA.ActiveImport.MarkerFrequency <= this.SA.EndFrequency)
                {
                    // Re-set only when the position or type differs, so a matching marker is kept.
                    if ((this._spectrumPanel.Markers[0].LocationOnSpectrum.X != (int)this.SA.ActiveImport.MarkerFrequency) || (this._spectrumPanel.Markers[0].Type != Marker.FREQ))
                    {
                        this._spectrumPanel.Markers[0].set(Marker.FREQ, (int)this.SA.ActiveImport.MarkerFrequency,this.SA.spectrumPoints, (int)this.SA.FrequencyStep);
                    }
                    ((SA_Button)this._level3Menu[MARKER_ID][0].Controls[2]).setSelected(true);
                    ((SA_Button)this._level3Menu[MARKER_ID][0].Controls[0]).setSelected(false);
                    ((SA_Button)this._level3Menu[MARKER_ID][0].Controls[1]).setSelected(false);
                    ((SA_Button)this._level3Menu[MARKER_ID][0].Controls[3]).setSelected(false);
                    this._spectrumPanel.PropertyInEdit = this._spectrumPanel.PropertyInEdit;
                }
                else
                {
                	this._spectrumPanel.Markers[0].set(Marker.None); 
                    ((SA_Button)this._level3Menu[MARKER_ID][0].Controls[0]).setSelected(false);
                    ((SA_Button)this._level3Menu[MARKER_ID][0].Controls[1]).setSelected(false);
                    ((SA_Button)this._level3Menu[MARKER_ID][0].Controls[2]).setSelected(false);
                    ((SA_Button)this._level3Menu[MARKER_ID][0].Controls[3]).setSelected(true);
                    
                }
                
                // Both PiB values must be not NaN. Then PM goes on with the file's frequency and
                // bandwidth, and buttons 0 and 2 are selected while 1 and 3 are cleared. Otherwise
                // PM goes off.
                if (!(float.IsNaN(this.SA.ActiveImport.PiBBw)) && !(float.IsNaN(this.SA.ActiveImport.PiBFreq)))
                {
                    ((SA_Button)this._level3Menu[TOOLS_ID][PIB_ID].Controls[0]).setSelected(true);
                    ((SA_Button)this._level3Menu[TOOLS_ID][PIB_ID].Controls[1]).setSelected(false);
                    ((SA_Button)this._level3Menu[TOOLS_ID][PIB_ID].Controls[2]).setSelected(true);
                    ((SA_Button)this._level3Menu[TOOLS_ID][PIB_ID].Controls[3]).setSelected(false);
                    this._spectrumPanel.PM = true;
                    this._spectrumPanel.PMFreq = (int)this.SA.ActiveImport.PiBFreq;
                    this._spectrumPanel.PMBw = (int)this.SA.ActiveImport.PiBBw;
                }
                else
                {
                    ((SA_Button)this._level3Menu[TOOLS_ID][PIB_ID].Controls[0]).setSelected(false);
                    this._spectrumPanel.PM = false;
                }
            }
		}
		
		private void idleTimer_Tick(object sender, EventArgs e)
		{
			// True only once 800 ms have passed since timeOfLastActivity. The timer also fires
			// every 800 ms, so a tick landing just short waits for the next one, and a newer sweep
			// click pushes the time forward.
			if (DateTime.Now > timeOfLastActivity.AddMilliseconds(800))
			{//Wait 0.8 s for the sweep mode set command to process => enable holding controls
				System.Timers.Timer workTimer = sender as System.Timers.Timer;
				if (workTimer != null)
				{
					workTimer.Stop();
					workTimer.Dispose();
				}
				// System.Timers.Timer raises Elapsed on a thread-pool thread here, so the buttons
				// are re-enabled through Invoke on the UI thread.
				this.Invoke((MethodInvoker) (() => {this._level3Menu[TRACE_ID][SWEEP_ID].Controls[0].Enabled = true;
    					this._level3Menu[TRACE_ID][SWEEP_ID].Controls[1].Enabled = true;
    					this._level3Menu[TRACE_ID][SWEEP_ID].Controls[2].Enabled = true;}));
			}
		}
		
	}
}
