/*
 * Builds and runs the main analyzer window. Each constructor gets a TelnoZa analyzer object: the
 * first is handed one, and the second builds one from the saved app settings over a serial port or
 * a remote server. Both constructors then create the SA_Display panel, lay out the form, build the
 * menus, set button states and tooltips, and finally load any files given at startup. The order
 * matters: the display must exist before InitializeComponent. The menu arrays must be filled
 * before setTooltipText and setDefaultGuiState index into them. The PropertyChanged handler is
 * attached only after the GUI is complete. Fonts are loaded once into static families shared by
 * every window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;

namespace SpectrumAnalyzerControl
{
	public partial class SAMainWnd : Form
	{
		#region Attributes

		/// <summary>
		/// Analyzer object shared with the display panel. Both constructors set it before the panel
		/// is created, because SA_Display receives it in its constructor.
		/// </summary>
		public TelnoZa SA;
		/// <summary>
		/// Created in each constructor ahead of InitializeComponent and added to Controls by
		/// addSAControl, so it sits under the designer controls.
		/// </summary>
		private SA_Display _spectrumPanel;

		private ControlPanel _controlPanel;

		private bool num_resize = false;

		// Help to not respond to multiple mouse scroll evetns per single scroll on some systems
		private int last_scroll = 0;

		// Tooltips
		private ToolTip _toolTip;

        /// <summary>
        /// Passed to resetMarkers in both constructors right after the display is created.
        /// </summary>
        private int _markerCount = 10;
		public SAParam saParamInEdit;
		public bool keyDown;

		// Table of menus
		private Panel[] _level2Menu = new Panel[5];
		/// <summary>
		/// The outer array has five entries indexed by the same IDs as _level2Menu (FREQ_ID,
		/// MARKER_ID, TRACE_ID, TOOLS_ID, SYSTEM_ID). Inner arrays may hold null panels, which
		/// setDefaultGuiState skips in every group except the marker menu.
		/// </summary>
		private Panel[][] _level3Menu = new Panel[5][];

		// Slider change frequency/resolution by mouse click
		private Thread _sliderChangeThread = null;
		private int _sliderDirection = 0;

		// Progress dialogs
		private Thread _progressThread = null;
		private Thread _imageSaveThread = null;
		private SAProgressBar _imageSaveProgressDialog;
		private Bitmap _bitmapImage = null;
		private MemoryStream _metafileImage = null;
        private SMR _report = null;

		private DateTime _imageTime = DateTime.Now;

		/// <summary>
		/// Public and stamped with the construction time, so it starts as the moment the window was
		/// built.
		/// </summary>
		public DateTime timeOfLastActivity = DateTime.Now;

		// Fonts
		public static FontFamily FontBold = null, FontCondensed = null, FontSemiBold = null;

        private System.ComponentModel.IContainer components;

		private SA_Button btn_freq_menu;
		private SA_Button btn_1;
		private SA_Button btn_3;
		private SA_Button btn_2;
		private SA_Button _bEnter;
		private SA_Button btn_ghz;
		private SA_Button btn_mhz;
		private SA_Button btn_back_space;
		private SA_Button btn_dec_point;
		private SA_Button btn_0;
		private SA_Button btn_change_sign;
		private SA_Button btn_9;
		private SA_Button btn_8;
		private SA_Button btn_7;
		private SA_Button btn_6;
		private SA_Button btn_5;
		private SA_Button btn_4;
		private SA_Button btn_settings_menu;
		private SA_Button btn_tools_menu;
		private SA_Button btn_trace_menu;
		private SA_Button btn_marker_menu;
		private Slider slider1;
		private ControlPanel pNumPad;
		private ControlPanel pNumpadSliderControl;
		private ControlPanel pMainMenu;
		private ControlPanel _importedFilesControlPanelLeft;
		private SA_Button _bPreviousFile;
		private SA_Button _bNextFile;
		private Label _lImportedFileCounter;
		private Label _lImportedFileTime;
		private Label _lImportedFileName;
		private SA_Button _bRemoveImport;
		private Button _bDevMenu;

		#endregion

        /// <summary>
        /// Reuses an existing analyzer and neither opens it nor loads fonts. The static font
        /// families are used unchecked here, so loadFonts has to have run earlier; a Font built
        /// from a null family throws in setButtonText.
        /// </summary>
        public SAMainWnd(TelnoZa sa, string loadFile)
		{
			SA = sa;
			// Copies the saved AutoDetect setting onto the analyzer before the display is built
			// from it.
			SA.AutoDetect = SimpleSettings.AppSettings.AutoDetect;

			// The display is built and added before InitializeComponent, so designer controls
			// added afterwards stack above it.
			_spectrumPanel = new SA_Display(SA, FontBold, FontCondensed, FontSemiBold);
			addSAControl();
			_spectrumPanel.resetMarkers(_markerCount);
			
			InitializeComponent();
			_importedFilesControlPanelLeft.BringToFront();
			setButtonText();
			initButtonState();
			createFrequencyMenu();
			createMarkerMenu();
			createTraceMenu();
			createToolsMenu();
			createSettingsMenu();
			manageResize();
			setTooltipText();
			setDefaultGuiState();
            // Subscribed last, so analyzer change notifications reach the window only once every
            // menu exists.
            SA.PropertyChanged += SA_PropertyChanged;
			if (loadFile != null)
			{
				// Loads the curve file with the first-file flag set, then geotags the imports with
				// a zero time offset.
				loadScc(loadFile, true);
				SA.geotagImports(new TimeSpan(0,0,0));
			}
		}

		/// <summary>
		/// Builds its own analyzer from settings. Fonts are loaded if any of the three static
		/// families is still null, so only the first window pays for it.
		/// </summary>
		public SAMainWnd(string loadFile, string extension)
		{
			if (FontBold == null || FontCondensed == null || FontSemiBold == null)
				loadFonts();


			// An empty argument is treated like no argument: nothing is loaded and the analyzer is
			// opened below.
			if (loadFile == "")
				loadFile = null;

			// Check if connection option is serial or LAN via COM Server
			if (SimpleSettings.AppSettings.ActiveConnection == 0)
				SA = new TelnoZa(initPorts(), null, null, null, COMServerType.Olimex, 23);
			else
				SA = new TelnoZa(null, SimpleSettings.AppSettings.SCServerAddress, SimpleSettings.AppSettings.SCServerUsername, SimpleSettings.AppSettings.SCServerPassword, (COMServerType)Enum.Parse(typeof(COMServerType), SimpleSettings.AppSettings.RemoteServerType), SimpleSettings.AppSettings.TelnetPort);

			// The branch above picks the connection. Serial mode uses the port from initPorts,
			// which may be null, together with fixed server type and port arguments. Remote mode
			// parses RemoteServerType by enum name, so a name that is not a COMServerType member
			// makes Enum.Parse throw.
			SA.AutoDetect = SimpleSettings.AppSettings.AutoDetect;
			
			// The analyzer is opened only when no file or a monitoring file is given; with curve
			// files the window starts on imported data without touching the port or server.
			if (loadFile == null || loadFile.Trim('"').EndsWith(SpectrumMonitor.FILE_EXTENSION))
				SA.open();

			// Same build order as the other constructor, which keeps the menu arrays filled before
			// tooltips and default states are applied.
			_spectrumPanel = new SA_Display(SA, FontBold, FontCondensed, FontSemiBold);
			addSAControl();
			_spectrumPanel.resetMarkers(_markerCount);

			InitializeComponent();
			_importedFilesControlPanelLeft.BringToFront();
			setButtonText();
			initButtonState();
			createFrequencyMenu();
			createMarkerMenu();
			createTraceMenu();
			createToolsMenu();
			createSettingsMenu();
			manageResize();
			setTooltipText();
			setDefaultGuiState();
			
			SA.PropertyChanged += SA_PropertyChanged;

			// Logs the raw argument, quotes included, before it is split.
			SA.log("LoadFile = " + loadFile);
			
			if (loadFile != null)
			{
				// A quoted argument may hold several paths. Splitting on quotes and dropping empty
				// entries turns "\"a.scc\" \"b.scc\"" into "a.scc", " " and "b.scc". The lone
				// space fails File.Exists and is skipped.
				if (loadFile.Contains("\""))
				{
					var files = loadFile.Split(new string[] { "\"" }, StringSplitOptions.RemoveEmptyEntries);
					// Only the first existing file gets true. The flag is cleared after any
					// existing file, including a monitoring file, so a curve file listed after a
					// monitoring file is loaded with false.
					bool firstRun = true;
					foreach (var f in files)
					{
						if (File.Exists(f))
						{
							if (f.EndsWith(SpectrumMonitor.FILE_EXTENSION))
							{
								SpectrumMonitor mon = null;

								// A monitoring file that fails to load is reported in a message
								// box. mon stays null, so nothing is applied and the loop goes on.
								try
								{
									mon = SpectrumMonitor.FromFile(SA, f.Trim(), null);
									// The configuration read back through saveConfig(null) is
									// written to the log.
									SA.log(mon.saveConfig(null));
								}
								catch (Exception ex)
								{
									MessageBox.Show("Failed to import monitoring mode settings! Error = " + ex.Message.ToString(), "Monitoring Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								}

								if (mon != null)
								{
									// The monitoring settings are applied through the display
									// panel instead of the analyzer directly.
									mon.applyToSA(_spectrumPanel);
								}
							}
							else
							{
								loadScc(f.Trim(), firstRun);
							}
							firstRun = false;
						}
					}
				}
				else
				{
					// Single unquoted path: a monitoring file is applied, and anything else is
					// loaded as a curve file with the first-file flag.
					if (loadFile.EndsWith(SpectrumMonitor.FILE_EXTENSION))
					{
						SpectrumMonitor mon = null;

						try
						{
							mon = SpectrumMonitor.FromFile(SA, loadFile.Trim(), null);
							SA.log(mon.saveConfig(null));
						}
						catch (Exception ex)
						{
							MessageBox.Show("Failed to import monitoring mode settings! Error = " + ex.Message.ToString(), "Monitoring Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}

						if (mon != null)
						{
							mon.applyToSA(_spectrumPanel);
						}
					}
					else
					{
						loadScc(loadFile, true);
					}
				}
                // Geotagging runs once, after every file has been loaded, with a zero offset.
                SA.geotagImports(new TimeSpan(0, 0, 0));
				// The extension argument is compared exactly, dot and case included, to pick a CSV
				// conversion. Any other value converts nothing.
				if (extension == ".scc") { scc_csv(); };
				if (extension == ".rsc") { rsc_csv(); };
			}

		}


		/// <summary>
		/// Shows the developer menu button when the config file exists in the working directory. If
		/// the check throws, the button is hidden. When the file is simply absent, visibility is
		/// left as it was.
		/// </summary>
		private void setDevMode()
		{
			try
			{
				if (File.Exists(WORKING_DIR + "\\" + DEV_CFG_FILE))
					_bDevMenu.Visible = true;
			}
			catch
			{
				_bDevMenu.Visible = false;
			}
		}

		// Find an available port automatically if not connected to a COM Server
		private string initPorts()
		{
			
			// Prefers the saved port if it is currently listed, otherwise the first listed port,
			// otherwise null. With saved COM5 and ports {COM3, COM5} the result is COM5. With
			// saved COM7 it is COM3. An exception while listing ports also leaves null.
			string port = null;
			try
			{
				var ports = SerialPort.GetPortNames();
				if (Array.IndexOf(ports, SimpleSettings.AppSettings.Port) > -1)
				{
					port = SimpleSettings.AppSettings.Port;
				}
				else if (ports.Length > 0)
				{
					port = ports[0];
				}
			}
			catch { }
			return port;
		}

		/// <summary>
		/// Registers the three embedded fonts, then resolves the families by name. The names must
		/// match the family names inside those font files, or the FontFamily constructor throws.
		/// </summary>
		public static void loadFonts()
		{
			addFont("SpectrumAnalyzerControl.Resources.OpenSans-Bold.ttf");
			addFont("SpectrumAnalyzerControl.Resources.helvetica_condensed.ttf");
			addFont("SpectrumAnalyzerControl.Resources.OpenSans-Semibold.ttf");

			// Under Mono, libgdiplus draws only boxes with the fonts of a private collection, and each
			// family looked up in it invalidates the ones looked up before (the first Font made from
			// them crashes), so there the installed fonts of these names are used.
			if (Type.GetType("Mono.Runtime") != null)
			{
				FontBold = new FontFamily("Open Sans");
				FontCondensed = new FontFamily("Helvetica Neue");
				FontSemiBold = new FontFamily("Open Sans Semibold");
				return;
			}
		
			FontBold = new FontFamily("Open Sans", PrivateFontCollection);
			FontCondensed = new FontFamily("Helvetica Neue", PrivateFontCollection);
			FontSemiBold = new FontFamily("Open Sans Semibold", PrivateFontCollection);
		}

		/// <summary>
		/// The font collection takes the font from an unmanaged pointer, so the resource is read
		/// into a byte array and copied into a CoTaskMem block of the same length. Any failure,
		/// such as a missing resource, shows a message box and leaves that font unregistered.
		/// </summary>
		public static void addFont(String file)
		{
			try
			{
				var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(file);
				Assembly.GetExecutingAssembly().GetManifestResourceNames();
				// The block size is the stream length cast to int, and the same value is passed to
				// AddMemoryFont.
				var data = Marshal.AllocCoTaskMem((int)stream.Length);
				Byte[] fontData = new Byte[stream.Length];
				stream.Read(fontData, 0, (int)stream.Length);
				Marshal.Copy(fontData, 0, data, (int)stream.Length);
				PrivateFontCollection.AddMemoryFont(data, (int)stream.Length);
				stream.Close();
				// The block is not freed: the collection reads the font from it for as long as it
				// lives, which is the program's lifetime.
			}
			catch (Exception)
			{
				MessageBox.Show("Error accessing resources!");
			}
		}

		// Set default displayed values to buttons
		private void setButtonText()
		{
			btn_0.Text = "0";
			btn_1.Text = "1";
			btn_2.Text = "2";
			btn_3.Text = "3";
			btn_4.Text = "4";
			btn_5.Text = "5";
			btn_6.Text = "6";
			btn_7.Text = "7";
			btn_8.Text = "8";
			btn_9.Text = "9";
			btn_change_sign.Text = "+/-";
			btn_dec_point.Text = ".";
			// Every numpad control first gets size 26. The sign, MHz and GHz buttons are then
			// overridden with smaller sizes, so those assignments must come after this loop.
			foreach (var ctrl in pNumPad.Controls)
				(ctrl as Control).Font = new Font(FontSemiBold, 26);
			btn_change_sign.Font = new Font(FontSemiBold, 18);
			btn_mhz.Text = "MHz";
			btn_ghz.Text = "GHz";
			btn_ghz.Font = btn_mhz.Font = new Font(FontSemiBold, 16);

			// Gives the remove-import button its own idle colour and the large numpad font size.
			_bRemoveImport.IdleColor = Color.DarkRed;
			_bRemoveImport.Font = new Font(FontSemiBold, 26);
		}

		/// <summary>
		/// Switches the two unit buttons between frequency and level editing. In frequency mode the
		/// MHz/GHz selection follows SA.Unit. In level mode btn_mhz reads dB and GHz is hidden and
		/// not togglable. The sign button is hidden first and shown again only for the four level
		/// properties that can be negative.
		/// </summary>
		private void setUnitButtons(bool unitTypeFreq)
		{
			btn_change_sign.Visible = false;

			if (unitTypeFreq)
			{
				btn_mhz.Text = FrequencyUnit.MHz.ToString();
				btn_ghz.Text = FrequencyUnit.GHz.ToString();
				btn_ghz.Visible = true;
                btn_ghz.Togglable = true;
				if (SA.Unit == FrequencyUnit.GHz)
				{
					btn_mhz.setSelected(false);
					btn_ghz.setSelected(true);
				}
				else
				{
					btn_mhz.setSelected(true);
					btn_ghz.setSelected(false);
				}
			}
			else
			{
				btn_mhz.Text = "dB";
				btn_ghz.Visible = false;
				btn_mhz.setSelected(true);
				btn_ghz.setSelected(false);
                btn_ghz.Togglable = false;
				if (_spectrumPanel.PropertyInEdit == SAProperty.RefLineLevel || _spectrumPanel.PropertyInEdit == SAProperty.MinLevel || _spectrumPanel.PropertyInEdit == SAProperty.MaxLevel || _spectrumPanel.PropertyInEdit == SAProperty.RefOffset)
				{
					btn_change_sign.Visible = true;
				}
			}
		}

		/// <summary>
		/// Starts every window in MHz and marks the MHz button to match.
		/// </summary>
		private void initButtonState()
		{
			SA.Unit = FrequencyUnit.MHz;

			btn_mhz.setSelected(true);
		}

		/// <summary>
		/// Dispatches on the button's text. "+/-" flips the sign only for the four level properties
		/// or for a property whose enum value is 2 through 10. Any other text, such as "7" or ".",
		/// is passed as a digit string to the display.
		/// </summary>
		private void numberButtonClick(object sender, MouseEventArgs e)
		{
			if ((sender as Control).Text == "+/-")
			{
				if (_spectrumPanel.PropertyInEdit == SAProperty.RefLineLevel || _spectrumPanel.PropertyInEdit == SAProperty.MinLevel || _spectrumPanel.PropertyInEdit == SAProperty.MaxLevel || _spectrumPanel.PropertyInEdit == SAProperty.RefOffset || ((int)_spectrumPanel.PropertyInEdit > 1 && (int)_spectrumPanel.PropertyInEdit < 11))
				{
					_spectrumPanel.changeValueInEditSign(null);
				}
			}
			else
			{
				_spectrumPanel.addDigit((sender as Control).Text);
			}
		}

		// Set button tooltips
		private void setTooltipText()
		{
			// Delays are in milliseconds: tips appear after half a second and close after five
			// seconds.
			_toolTip = new ToolTip();
			_toolTip.AutoPopDelay = 5000;
			_toolTip.InitialDelay = 500;
			_toolTip.ReshowDelay = 500;

			// Indexes menus by position, so the ID constants must match the order of the controls
			// inside each panel.
			_toolTip.SetToolTip(pMainMenu.Controls[FREQ_ID], "Frequency Controls");
			_toolTip.SetToolTip(pMainMenu.Controls[MARKER_ID], "Marker Controls");
			_toolTip.SetToolTip(pMainMenu.Controls[TRACE_ID], "Trace Controls");
			_toolTip.SetToolTip(pMainMenu.Controls[TOOLS_ID], "Tools");
			_toolTip.SetToolTip(pMainMenu.Controls[SYSTEM_ID], "System Settings");
			
			_toolTip.SetToolTip(_level3Menu[FREQ_ID][SPAN_ID].Controls[MIN_SPAN_ID], "Change SPAN value to minimal value");
			_toolTip.SetToolTip(_level3Menu[FREQ_ID][SPAN_ID].Controls[MAX_SPAN_ID], "Change SPAN value to maximum value");
			_toolTip.SetToolTip(_level2Menu[FREQ_ID].Controls[RBW_ID], "Change Resolution Bandwidth value");
			_toolTip.SetToolTip(_level2Menu[FREQ_ID].Controls[VBW_ID], "Change Video Bandwidth value");

			_toolTip.SetToolTip(_level2Menu[TRACE_ID].Controls[AVG_ID], "Trace Averaging Settings");
			_toolTip.SetToolTip(_level2Menu[TRACE_ID].Controls[HOLD_ID], "Trace Hold Settings");
			_toolTip.SetToolTip(_level2Menu[TRACE_ID].Controls[SWEEP_ID], "Sweep Settings");
			foreach (var ctrl in _level3Menu[TRACE_ID][AVG_ID].Controls)
				_toolTip.SetToolTip(ctrl as Control, "Average trace from " + (ctrl as Control).Text + " last sweeps");
			_toolTip.SetToolTip(_level3Menu[TRACE_ID][HOLD_ID].Controls[0], "MAX Hold Trace + Current Sweep Trace");
			_toolTip.SetToolTip(_level3Menu[TRACE_ID][HOLD_ID].Controls[1], "MIN Hold Trace + Current Sweep Trace");
			_toolTip.SetToolTip(_level3Menu[TRACE_ID][HOLD_ID].Controls[2], "MIN/MAX Hold Traces + Current Sweep Trace");
			_toolTip.SetToolTip(_level3Menu[TRACE_ID][SWEEP_ID].Controls[0], "Continious Sweep");
			_toolTip.SetToolTip(_level3Menu[TRACE_ID][SWEEP_ID].Controls[1], "Sweeps only once; If activated after continious sweep, current sweep is finished and stopped");

			_toolTip.SetToolTip(_level2Menu[TOOLS_ID].Controls[PIB_ID], "Power in Band Controls");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][PIB_ID].Controls[0], "Enable/Disable Power in Band Tool");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][PIB_ID].Controls[1], "Enable PiB Auto Bandwidth Detection");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][PIB_ID].Controls[2], "Enable PiB Manual Bandwidth Entry");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][PIB_ID].Controls[3], "Change PiB Center Frequency");
			_toolTip.SetToolTip(_level2Menu[TOOLS_ID].Controls[OVERLAY_ID], "Enable/Disable Overlay");
			_toolTip.SetToolTip(_level2Menu[TOOLS_ID].Controls[EXPORT_ID], "Spectrum Data Export Tools");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][EXPORT_ID].Controls[SAVEIMAGE_ID], "Save Current Trace To Image File");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][EXPORT_ID].Controls[SAVESCC_ID], "Save Current Trace To SCC File");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][EXPORT_ID].Controls[ADD_TO_REPORT_ID], "Add current spectrum image to report");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][EXPORT_ID].Controls[SHOW_REPORT_ID], "Print or edit report");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][EXPORT_ID].Controls[NEW_REPORT_ID], "Create new report (Will discard existing report)");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][IMPORT_MENU_ID].Controls[IMPORT_ID], "Open SCC File(s)");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][IMPORT_MENU_ID].Controls[IMPORT_GPX_ID], "Load GPS coordinates from GPX File(s)");

			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_ENABLE_ID], "Show/Hide spectrum mask line");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_SELECT_ID], "Select and Edit spectrum mask");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID], "Change active spectrum mask's center frequency");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID], "Change active spectrum mask's level offset");
			_toolTip.SetToolTip(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID], "Show/Hide spectrum mask's Pass/Fail status");

			_toolTip.SetToolTip(_level2Menu[SYSTEM_ID].Controls[OPTIONS_ID], "Open Options Dialog");
			_toolTip.SetToolTip(_level2Menu[SYSTEM_ID].Controls[UPDATEFW_ID], "Update " + AppRes.DeviceName + "'s Firmware");
			_toolTip.SetToolTip(_level2Menu[SYSTEM_ID].Controls[PRESET_ID], "Reset To Defaults");
			_toolTip.SetToolTip(_level2Menu[SYSTEM_ID].Controls[LEVEL_SETTINGS_ID], "Edit level Min/Max, Offset, LNA and Attenuation values");
			_toolTip.SetToolTip(_level2Menu[SYSTEM_ID].Controls[REALTIME_ID], "Enable/Disable Realtime Mode");
			_toolTip.SetToolTip(_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LEVEL_OFFSET_ID], "Change Trace Level Offset");
			_toolTip.SetToolTip(_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LEVEL_MAX_ID], "Change Max Level Value");
			_toolTip.SetToolTip(_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LEVEL_MIN_ID], "Change Min Level Value");
			_toolTip.SetToolTip(_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID], "Enable/Disable LNA");
			_toolTip.SetToolTip(_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID], "Change Attenuation Level Value");

			// Control 3 of marker panels 1 to 4 gets the delta tooltip. Panel 0 gets none.
			_toolTip.SetToolTip(_level3Menu[MARKER_ID][1].Controls[3], DELTA_MARKER_TOOLTIP);
			_toolTip.SetToolTip(_level3Menu[MARKER_ID][2].Controls[3], DELTA_MARKER_TOOLTIP);
			_toolTip.SetToolTip(_level3Menu[MARKER_ID][3].Controls[3], DELTA_MARKER_TOOLTIP);
			_toolTip.SetToolTip(_level3Menu[MARKER_ID][4].Controls[3], DELTA_MARKER_TOOLTIP);

			_toolTip.SetToolTip(_bRemoveImport, "Remove selected trace from imported files");
		}

		/// <summary>
		/// The button shows the name of the other mode: OFFLINE while realtime is on, REALTIME
		/// otherwise. Overlay is always enabled in realtime. Outside realtime it is disabled only
		/// when fewer than two files are imported and is otherwise left as it was.
		/// </summary>
		private void setRealtimeStatus(bool realtime)
		{
			if (realtime)
			{
				(_level2Menu[SYSTEM_ID].Controls[REALTIME_ID] as SA_Button).Text = "OFFLINE";
				(_level2Menu[SYSTEM_ID].Controls[REALTIME_ID] as SA_Button).Font = new Font(FontSemiBold, 11);
				_level2Menu[TOOLS_ID].Controls[OVERLAY_ID].Enabled = true;
			}
			else
			{
				(_level2Menu[SYSTEM_ID].Controls[REALTIME_ID] as SA_Button).Text = "REALTIME";
				(_level2Menu[SYSTEM_ID].Controls[REALTIME_ID] as SA_Button).Font = new Font(FontSemiBold, 10);
				if (SA.TotalImportCount < 2)
					_level2Menu[TOOLS_ID].Controls[OVERLAY_ID].Enabled = false;
			}
		}

		/// <summary>
		/// The reference submenu is enabled only for a live Sub3 device or a live V2 SC_6_20_V2.
		/// Whatever the device, the selection resets to the default reference button.
		/// </summary>
		private void refButtonState()
		{
			_level2Menu[SYSTEM_ID].Controls[REF_ID].Enabled = !SA.ImportedMode && (SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString() && SA.CurrentDevice == SC_Device.SC_6_20_V2));
			(_level3Menu[SYSTEM_ID][REF_ID].Controls[REF_PLUS_12] as SA_Button).setSelected(false, true);
			(_level3Menu[SYSTEM_ID][REF_ID].Controls[REF_PLUS_6] as SA_Button).setSelected(false, true);
			(_level3Menu[SYSTEM_ID][REF_ID].Controls[REF_DEF] as SA_Button).setSelected(true, true);
			(_level3Menu[SYSTEM_ID][REF_ID].Controls[REF_MINUS_6] as SA_Button).setSelected(false, true);
			(_level3Menu[SYSTEM_ID][REF_ID].Controls[REF_MINUS_12] as SA_Button).setSelected(false, true);
		}

		/// <summary>
		/// Clears every selection, then enables controls by import mode, device family and device.
		/// It is called from both constructors after the menus are built.
		/// </summary>
		private void setDefaultGuiState()
		{
			// Trace Type Buttons
			foreach (var panel in _level3Menu[TRACE_ID])
				if (panel != null)
					foreach (var ctrl in panel.Controls)
						(ctrl as SA_Button).setSelected(false);

			// Freq settings 
			foreach (var panel in _level3Menu[FREQ_ID])
				if (panel != null)
					foreach (var ctrl in panel.Controls)
						(ctrl as SA_Button).setSelected(false);

			// Markers
			foreach (var panel in _level3Menu[MARKER_ID])
			{
				// Every marker panel is cleared, and then the last control of each is selected as
				// its default.
				foreach (var ctrl in panel.Controls)
					(ctrl as SA_Button).setSelected(false);
				(panel.Controls[panel.Controls.Count - 1] as SA_Button).setSelected(true);
			}

			// Tools
			foreach (var panel in _level3Menu[TOOLS_ID])
				if (panel != null)
					foreach (var ctrl in panel.Controls)
						(ctrl as SA_Button).setSelected(false);


			// Trace controls, presets and firmware update are for a live device only. The report
			// add/show buttons and GPX import are enabled only in imported mode.
			pMainMenu.Controls[TRACE_ID].Enabled = !SA.ImportedMode;

			_level3Menu[TOOLS_ID][EXPORT_ID].Controls[ADD_TO_REPORT_ID].Enabled = SA.ImportedMode;
			_level3Menu[TOOLS_ID][EXPORT_ID].Controls[SHOW_REPORT_ID].Enabled = SA.ImportedMode;
			_level2Menu[SYSTEM_ID].Controls[PRESET_ID].Enabled = !SA.ImportedMode;

			_level3Menu[TOOLS_ID][IMPORT_MENU_ID].Controls[IMPORT_GPX_ID].Enabled = SA.ImportedMode;
			// A new report is enabled for every family except Sub3 and V2.
			_level3Menu[TOOLS_ID][EXPORT_ID].Controls[NEW_REPORT_ID].Enabled = (SA.Family != SpectrumFamily.Sub3.ToString() && SA.Family != SpectrumFamily.V2.ToString()); 

			// Signal identification needs a live device. V2 needs ResolutionBandwidth exactly
			// 1000, while Eband and V1 need nothing more. Any other family is disabled, for
			// example a live V2 at 300.
			_level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Enabled = (SA.Family == SpectrumFamily.V2.ToString() && !SA.ImportedMode && SA.ResolutionBandwidth == 1000) ? true : (SA.Family == SpectrumFamily.Eband.ToString() && !SA.ImportedMode) ? true : (SA.Family == SpectrumFamily.V1.ToString() && !SA.ImportedMode);

			_level2Menu[FREQ_ID].Controls[RBW_ID].Enabled = !SA.ImportedMode && (SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString()));
			(_level3Menu[FREQ_ID][RBW_ID].Controls[(SA.Family == SpectrumFamily.Sub3.ToString() && (SA.CurrentDevice == SC_Device.SC_0_3_3)) ? RBW300 : SA.CurrentDevice == SC_Device.SC_0_01_3_V2 ? RBW300 : (SA.CurrentDevice == SC_Device.SC_0_3_15_V2) ? RBW300 : RBW1000] as SA_Button).setSelected(true);
			_level2Menu[FREQ_ID].Controls[VBW_ID].Enabled = !SA.ImportedMode && (SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString()));
			(_level3Menu[FREQ_ID][VBW_ID].Controls[(SA.Family == SpectrumFamily.Sub3.ToString() && (SA.CurrentDevice == SC_Device.SC_0_3_3)) ? VBW30 : SA.CurrentDevice == SC_Device.SC_0_01_3_V2 ? VBW30 : VBW100] as SA_Button).setSelected(true);

			// The detector menu is unavailable for V1 and in imported mode.
			_level2Menu[TRACE_ID].Controls[DETECT_ID].Enabled = !SA.ImportedMode && (SA.Family != SpectrumFamily.V1.ToString());
			// LNA and attenuation share one rule: a live Sub3, or a live V2 of one of three listed
			// devices.
			_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID].Enabled = !SA.ImportedMode && (SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString() && (SA.CurrentDevice == SC_Device.SC_0_01_3_V2 || SA.CurrentDevice == SC_Device.SC_2_8_V2 || SA.CurrentDevice == SC_Device.SC_6_20_V2)));
			_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[ATTENUATION_ID].Enabled = !SA.ImportedMode && (SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString() && (SA.CurrentDevice == SC_Device.SC_0_01_3_V2 || SA.CurrentDevice == SC_Device.SC_2_8_V2 || SA.CurrentDevice == SC_Device.SC_6_20_V2)));
			(_level3Menu[TRACE_ID][SWEEP_ID].Controls[0] as SA_Button).setSelected(true, true);
			(_level3Menu[TRACE_ID][DETECT_ID].Controls[2] as SA_Button).setSelected(true, true);

			// Runs after the generic clearing so the reference buttons end with their default
			// selected.
			refButtonState();

			_level2Menu[SYSTEM_ID].Controls[UPDATEFW_ID].Enabled = !SA.ImportedMode && SA.Family == SpectrumFamily.V1.ToString();
			_toolTip.SetToolTip(pMainMenu.Controls[TRACE_ID], (SA.ImportedMode) ? "Trace Controls : N/A In Imported Mode" : "Trace Controls");
			_toolTip.SetToolTip(_level2Menu[SYSTEM_ID].Controls[PRESET_ID], SA.ImportedMode ? "Reset To Defaults : N/A In Imported Mode" : "Reset To Defaults");

			// Without a reference line every mask button except enable is disabled. With one,
			// those buttons follow its visibility, and the level offset also needs a relative
			// line.
			if (SA.RefLine != null)
			{
				(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_ENABLE_ID] as SA_Button).setSelected(SA.RefLine.Visible);
				(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID] as SA_Button).Enabled = SA.RefLine.Visible && SA.RefLine.IsRelative;
				(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID] as SA_Button).Enabled = SA.RefLine.Visible;
				(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID] as SA_Button).Enabled = SA.RefLine.Visible;
			}
			else
			{
				(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_ENABLE_ID] as SA_Button).setSelected(false);
				(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID] as SA_Button).Enabled = false;
				(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID] as SA_Button).Enabled = false;
				(_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_SHOW_STATUS_ID] as SA_Button).Enabled = false;
			}
			
		}

		/// <summary>
		/// Places the display at the origin, anchored on all sides so it stretches with the form,
		/// and wires the resize, property and mouse wheel handlers.
		/// </summary>
		private void addSAControl()
		{
			_spectrumPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_spectrumPanel.Location = new Point(0, 0);
			_spectrumPanel.Margin = new Padding(0);
			_spectrumPanel.Name = "sA_Display1";
			_spectrumPanel.Size = new Size(1000, 780);
			_spectrumPanel.TabIndex = 0;
			Controls.Add(_spectrumPanel);

			// Controls.Owner is this form, so this hooks the form's own Resize. The handler casts
			// its sender back to SAMainWnd.
			Controls.Owner.Resize += new EventHandler(_MainWnd_Resize);

			// Changes raised by the display are handled here, separately from the analyzer's own
			// PropertyChanged.
			_spectrumPanel.PropertyChanged += SA_Display_PropertyChanged;
			// Wheel events on the form are routed to the window's wheel handler.
			MouseWheel += SAMainWnd_MouseWheel;
		}

		/// <summary>
		/// Scrollbars are needed only on short windows. A height of 800 turns AutoScroll off, while
		/// 798 or less turns it on.
		/// </summary>
		private void _MainWnd_Resize(object sender, EventArgs e)
		{
			(sender as SAMainWnd).AutoScroll = ((sender as SAMainWnd).Height > 798) ? false : true;
		}
    }
}
