/*
 * Builds the main window's fixed controls and holds the constants its menu handlers rely on. The
 * ids are positions within a panel, so the order in which buttons are added and these values must
 * change together. The folder paths derive from the user's documents folder. createPadButton
 * places every pad button on a 77 × 76 pixel grid with shared background images.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using SpectrumAnalyzerControl.Properties;

namespace SpectrumAnalyzerControl
{
    public partial class SAMainWnd : Form
    {
        #region Menu indexes
        // Each id is the position at which its button is added to its panel, which the handlers
        // compare with Parent.Controls.IndexOf(sender).

        // Main menu (pMainMenu)
        private const int FREQ_ID = 0, MARKER_ID = 1, TRACE_ID = 2, TOOLS_ID = 3, SYSTEM_ID = 4;

        // FREQ
        private const int SPAN_ID = 1, STARTSTOP_ID = 2, RBW_ID = 3, VBW_ID = 4;
        /// <summary>
        /// Choices inside the span and start/stop submenus, again given by position.
        /// </summary>
        private const int MIN_SPAN_ID = 0, MAX_SPAN_ID = 1;
        private const int START_FREQ = 0, STOP_FREQ = 1;
        /// <summary>
        /// Positions of the fixed RBW and VBW buttons, in increasing order of value.
        /// </summary>
        private const int RBW10 = 0, RBW30 = 1, RBW100 = 2, RBW300 = 3, RBW1000 = 4;
        private const int VBW1 = 0, VBW3 = 1, VBW10 = 2, VBW30 = 3, VBW100 = 4;
        // AUTO follows one button per RBW/VBW value.
        private static readonly int RBWAUTO = Enum.GetValues(typeof(RBW)).Length;
        private static readonly int VBWAUTO = Enum.GetValues(typeof(VBW)).Length;

        // TRACE (index 4 is SPECTRUM MONITOR)
        private const int AVG_ID = 0, HOLD_ID = 1, SWEEP_ID = 2, DETECT_ID = 3, SIGNAL_ID_ID = 5;
        /// <summary>
        /// Positions within the spectrum monitor submenu.
        /// </summary>
        private const int MONITOR_LOAD_ID = 0, MONITOR_SAVE_ID = 1, MONITOR_EDIT_ID = 2, MONITOR_STATS_ID = 3;

        // TOOLS
        private const int PIB_ID = 0, OVERLAY_ID = 1, REF_LINE_MENU_ID = 2, EXPORT_ID = 3, IMPORT_MENU_ID = 4;
        /// <summary>
        /// Entries of the tools submenus, by position.
        /// </summary>
        private const int REF_ENABLE_ID = 0, REF_SELECT_ID = 1, REF_CENTER_ID = 2, REF_LINE_LEVEL_ID = 3, REF_LINE_SHOW_STATUS_ID = 4;
        private const int SAVEIMAGE_ID = 0, SAVESCC_ID = 1, ADD_TO_REPORT_ID = 2, SHOW_REPORT_ID = 3, NEW_REPORT_ID = 4;
        private const int IMPORT_ID = 0, IMPORT_GPX_ID = 1;

        // SYSTEM
        private const int OPTIONS_ID = 0, UPDATEFW_ID = 1, LEVEL_SETTINGS_ID = 2, PRESET_ID = 3, REALTIME_ID = 4, REF_ID = 5;
        private const int LEVEL_OFFSET_ID = 0, LEVEL_MAX_ID = 1, LEVEL_MIN_ID = 2, LNA_ID = 3, ATTENUATION_ID = 4;
        /// <summary>
        /// Positions within the reference submenu.
        /// </summary>
        private const int REF_PLUS_12 = 0, REF_PLUS_6 = 1, REF_DEF = 2, REF_MINUS_6 = 3, REF_MINUS_12 = 4;
        #endregion

        #region Labels, tags, folders, fonts
        private const string TITLE_ON = "ON";
        // Tags; neither may equal an SAProperty name (tags are parsed as SAProperty).
        private const string TAG_DISABLE_AUTO_DESELECT = "NoAutoDeselect";
        /// <summary>
        /// Unlike the constant tag above, this one is a field and can be changed at run time.
        /// </summary>
        private string _deselectTag = "DeselectOnHide";
        private const string DELTA_MARKER_TOOLTIP = "Delta marker: show frequency and level relative to marker A";

        // Labels in the order of the enum values the buttons are cast to.
        private string[] _holdModes = { "MAX\nHOLD", "MIN\nHOLD", "MIN\nMAX\nHOLD" };
        /// <summary>
        /// Index 1 of _sweepModes labels the button whose index is cast to the enum's second value.
        /// </summary>
        private string[] _sweepModes = { "CONT", "SINGLE", "STOP" };
        private string[] _detectorModes = { "MAX", "MIN", "AVG" };

        /// <summary>
        /// Personal is the user's Documents folder; the folders below are computed from this value
        /// once, during static initialisation, so assigning WORKING_DIR later does not move them.
        /// </summary>
        public static string WORKING_DIR = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + AppRes.AppName;
        /// <summary>
        /// Bare file names; callers combine them with a folder.
        /// </summary>
        public static string DEV_CFG_FILE = "dev.cfg";
        public static string TEMPLATE_DIR = WORKING_DIR + "\\Templates";
        public static string TEMP_DIR = WORKING_DIR + "\\Temp";
        public static string CACHE_DIR = WORKING_DIR + "\\Cache";
        public static string GPS_CACHE_FILE = "gps_cache.txt";

        /// <summary>
        /// Static, so it is shared by every window in the process.
        /// </summary>
        static System.Drawing.Text.PrivateFontCollection PrivateFontCollection = new System.Drawing.Text.PrivateFontCollection();
        #endregion

        private SA_Button createPadButton(string text, int x, int y, float fontSize)
        {
            SA_Button b = new SA_Button();
            b.BackgroundHover = Resources.btn_empty_hover;
            b.BackgroundIdle = Resources.btn_empty_idle;
            b.BackgroundPressed = Resources.btn_empty_down;
            b.BackgroundSelected = Resources.btn_empty_selected;
            // Builds a new Font from FontSemiBold on each call, so every button gets its own Font
            // object.
            b.Font = new Font(FontSemiBold, fontSize, GraphicsUnit.Point);
            // x and y are grid cells, not pixels: x 2 and y 3 land at (154, 228).
            b.Location = new Point(x * 77, y * 76);
            b.Text = text;
            return b;
        }

        /// <summary>
        /// Builds the fixed controls. The chart is already on the form; the right-hand panel holds
        /// the main menu column (level-2 panels go at X 153, level-3 at X 77), the numeric pad below
        /// them and the unit/enter column below the main menu.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            SuspendLayout();

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(30, 30, 30);
            ClientSize = new Size(1280, 780);
            // The chart was added at its design size before the window had its size.
            _spectrumPanel.Size = new Size(ClientSize.Width - 102, 780);
            MinimumSize = new Size(1024, 720);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = AppRes.AppIcon;
            Name = "SAMainWnd";
            KeyPreview = true;
            AllowDrop = true;

            _controlPanel = new ControlPanel();
            _controlPanel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _controlPanel.Location = new Point(ClientSize.Width - 313, 0);
            _controlPanel.Size = new Size(313, 780);

            // Main menu, in the order of the *_ID constants
            pMainMenu = new ControlPanel();
            pMainMenu.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pMainMenu.Location = new Point(231, 3);
            pMainMenu.Size = new Size(77, 380);
            btn_freq_menu = createPadButton("FREQ", 0, 0, 12);
            btn_marker_menu = createPadButton("MARKER", 0, 1, 11);
            btn_trace_menu = createPadButton("TRACE", 0, 2, 12);
            btn_tools_menu = createPadButton("TOOLS", 0, 3, 12);
            btn_settings_menu = createPadButton("SYSTEM", 0, 4, 11);
            foreach (SA_Button b in new SA_Button[] { btn_freq_menu, btn_marker_menu, btn_trace_menu, btn_tools_menu, btn_settings_menu })
            {
                b.Togglable = true;
                b.Click += level_1_settings_click;
                pMainMenu.Controls.Add(b);
            }

            // Numeric pad with the jog slider as its last row; shown only while a value is typed.
            pNumPad = new ControlPanel();
            pNumPad.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pNumPad.Location = new Point(0, 384);
            pNumPad.Size = new Size(231, 380);
            pNumPad.Visible = false;
            btn_7 = createPadButton("7", 0, 0, 26); btn_8 = createPadButton("8", 1, 0, 26); btn_9 = createPadButton("9", 2, 0, 26);
            btn_4 = createPadButton("4", 0, 1, 26); btn_5 = createPadButton("5", 1, 1, 26); btn_6 = createPadButton("6", 2, 1, 26);
            btn_1 = createPadButton("1", 0, 2, 26); btn_2 = createPadButton("2", 1, 2, 26); btn_3 = createPadButton("3", 2, 2, 26);
            btn_dec_point = createPadButton(".", 0, 3, 26); btn_0 = createPadButton("0", 1, 3, 26); btn_change_sign = createPadButton("+/-", 2, 3, 18);
            foreach (SA_Button b in new SA_Button[] { btn_7, btn_8, btn_9, btn_4, btn_5, btn_6, btn_1, btn_2, btn_3, btn_dec_point, btn_0, btn_change_sign })
            {
                b.MouseClick += numberButtonClick;
                pNumPad.Controls.Add(b);
            }
            // Inside the pad, so the slider hides with it (manageResize narrows the panel back to
            // one column only while the slider is hidden).
            slider1 = new Slider();
            slider1.Location = new Point(0, 4 * 76);
            slider1.Size = new Size(231, 76);
            slider1.MouseDown += slider1_MouseDown;
            slider1.MouseUp += slider1_MouseUp;
            slider1.MouseMove += slider1_MouseMove;
            pNumPad.Controls.Add(slider1);

            // Unit, enter and back space column under the main menu; its width is the column unit.
            pNumpadSliderControl = new ControlPanel();
            pNumpadSliderControl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pNumpadSliderControl.Location = new Point(231, 384);
            pNumpadSliderControl.Size = new Size(77, 340);
            btn_mhz = createPadButton("MHz", 0, 0, 16);
            btn_ghz = createPadButton("GHz", 0, 1, 16);
            btn_mhz.Togglable = btn_ghz.Togglable = true;
            btn_mhz.DeselectAllowed = btn_ghz.DeselectAllowed = false;
            btn_mhz.Click += change_unit_click;
            btn_ghz.Click += change_unit_click;
            _bEnter = createPadButton("ENTER", 0, 2, 13);
            _bEnter.Click += btn_enter_Click;
            btn_back_space = createPadButton("DEL", 0, 3, 13);
            btn_back_space.MouseClick += btn_back_space_MouseClick;
            _bDevMenu = new Button();
            _bDevMenu.Text = "DEV";
            _bDevMenu.ForeColor = Color.White;
            _bDevMenu.FlatStyle = FlatStyle.Flat;
            _bDevMenu.Location = new Point(0, 4 * 76 + 6);
            _bDevMenu.Size = new Size(76, 28);
            _bDevMenu.Visible = false;
            _bDevMenu.Click += _bDevMenu_Click;
            pNumpadSliderControl.Controls.AddRange(new Control[] { btn_mhz, btn_ghz, _bEnter, btn_back_space, _bDevMenu });

            _controlPanel.Controls.Add(pMainMenu);
            _controlPanel.Controls.Add(pNumPad);
            _controlPanel.Controls.Add(pNumpadSliderControl);

            // Imported-file browser over the lower left of the chart
            _importedFilesControlPanelLeft = new ControlPanel();
            _importedFilesControlPanelLeft.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _importedFilesControlPanelLeft.Location = new Point(70, 780 - 262);
            _importedFilesControlPanelLeft.Size = new Size(231, 136);
            _importedFilesControlPanelLeft.Visible = false;
            _lImportedFileName = new Label();
            _lImportedFileTime = new Label();
            _lImportedFileCounter = new Label();
            int row = 0;
            foreach (Label l in new Label[] { _lImportedFileName, _lImportedFileTime, _lImportedFileCounter })
            {
                l.ForeColor = Color.White;
                l.Font = new Font(FontSemiBold, 10, GraphicsUnit.Point);
                l.TextAlign = ContentAlignment.MiddleCenter;
                l.Location = new Point(0, row++ * 20);
                l.Size = new Size(231, 20);
                _importedFilesControlPanelLeft.Controls.Add(l);
            }
            _bPreviousFile = createPadButton("<", 0, 0, 26);
            _bRemoveImport = createPadButton("X", 1, 0, 26);
            _bNextFile = createPadButton(">", 2, 0, 26);
            // No idle background, so its IdleColor shows.
            _bRemoveImport.BackgroundIdle = null;
            foreach (SA_Button b in new SA_Button[] { _bPreviousFile, _bRemoveImport, _bNextFile })
            {
                b.Top = 60;
                _importedFilesControlPanelLeft.Controls.Add(b);
            }
            _bPreviousFile.Click += previousFileClick;
            _bNextFile.Click += nextFileClick;
            _bRemoveImport.Click += _bRemoveImport_Click;

            Controls.Add(_controlPanel);
            Controls.Add(_importedFilesControlPanelLeft);

            Load += SAMainWnd_Load;
            FormClosing += SAMainWnd_FormClosing;
            KeyDown += SAMainWnd_KeyDown;
            KeyUp += SAMainWnd_KeyUp;
            DragEnter += SAMainWnd_DragEnter;
            DragDrop += SAMainWnd_DragDrop;
            ResizeBegin += SAMainWnd_ResizeBegin;
            ResizeEnd += SAMainWnd_ResizeEnd;

            ResumeLayout(false);
            PerformLayout();
        }
    }
}
