/*
 * A Windows Forms control that draws a spectrum analyzer display for the TelnoZa object passed to
 * its constructor. It subscribes to that object's PropertyChanged event. Each change clears the
 * shared SpectrumBuffer's ready flag under the buffer's write lock, and any change other than
 * "Points" also re-applies the property being edited. Construction must run in order: font
 * families, fonts, pens and brushes, marker colors, string formats, axis units, designer
 * components, then five markers. On Load, two background threads start, one running
 * procDrawGraphics and one running procUpdateSpectrumBuffer. Helpers keep the power-marker window
 * inside the start/stop span and map between frequency/power values and pixels inside a spectrum
 * rectangle.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Threading;


namespace SpectrumAnalyzerControl
{
    public partial class SA_Display : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Raised through NotifyPropertyChanged; in this class the only name it reports is
        /// "property_in_edit", from the PropertyInEdit setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private MemoryStream strm = new MemoryStream();
        private MemoryStream _spectrumBufferStream = new MemoryStream();

        public int fps;

        //configurable variables
        //________________________________________________
        float horizontalMinorGrid = 10; // Horizontal minor grids
        float verticalMinorGrid = 8; // Vertical minor grids
        private string[] horizontalMinorGridNames;
        private int[] _verticalMinorGridNames;

        //________________________________________________

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The three font families must be stored before setFonts(1), because that branch builds
        /// every font from them. GarverenSA must be non-null, since the event subscription
        /// dereferences it.
        /// </summary>
        public SA_Display(TelnoZa GarverenSA, FontFamily bold, FontFamily condensed, FontFamily semibold)
        {
            _fontBold = bold;
            _fontCondensed = condensed;
            _fontSemibold = semibold;

            SA = GarverenSA;
            // From here on, every property change raised by SA runs SA_PropertyChanged on
            // whichever thread raised it.
            SA.PropertyChanged += new PropertyChangedEventHandler(SA_PropertyChanged);
            setFonts(1);

            // The control starts in Dark style. Trace, min/max hold, mask and background colors
            // come from SimpleSettings.AppSettings at the time of the call.
            setPensAndBrushes(SpectrumStyle.Dark);
            setMarkerColors();
            setDrawFormats();
            setAxisUnits();
            InitializeComponent();
            // Creates five markers, so only M1 to M5 in getPropertyInEditValue have a marker at
            // their index until resetMarkers is called with a larger count.
            resetMarkers(5);
            // Stores the initial size for later size comparisons.
            currentSize = this.Size;
        }
        /// <summary>
        /// Forwards log text to the analyzer object's own log method.
        /// </summary>
        private void log(string msg) { SA.log(msg); }

        /// <summary>
        /// Both branches mark the buffer as not ready, so it is rebuilt after any analyzer change.
        /// For any change other than "Points", assigning PropertyInEdit to itself reruns its
        /// setter. That clears _editStart, recomputes _valueInEdit from the new analyzer state,
        /// resets the edit state and raises "property_in_edit". While _buffer is null the whole
        /// event is ignored, including that refresh.
        /// </summary>
        public void SA_PropertyChanged(object sender, PropertyChangedEventArgs data)
        {
            if (_buffer != null)
            {
                // Takes the buffer's WriteLock so IsReady is not changed while another thread
                // holds the same lock to write the buffer.
                lock (_buffer.WriteLock)
                {
                    if (data.PropertyName == "Points")
                    {
                        _buffer.IsReady = false;
                    }
                    else
                    {
                        _buffer.IsReady = false;
                        PropertyInEdit = _propertyInEdit;
                    }
                }
            }
        }
        private System.Drawing.PointF _mousePosition = new System.Drawing.PointF();

        private int _rightMargin = 20;
        private System.Drawing.PointF _trackingPos = PointF.Empty;
        private PointF[] _trackingPoly = new PointF[0];
        private Point _mouseDownPos = Point.Empty;

        /// <summary>
        /// Filled by setMarkerColors with ten brushes, one for each short name that markerShortName
        /// can return.
        /// </summary>
        private System.Drawing.SolidBrush[] _markerColors;

        private string _yAxisUnit = "dBm";


        private System.Drawing.Font _unitFont;
        private System.Drawing.Font _markerLabelFont;
        private System.Drawing.Font _markerTypeFont;
        private System.Drawing.Font _markerInfoFont;
        private System.Drawing.Font _unitLabelFont;
        private System.Drawing.Font _errorMsgFont;
        private System.Drawing.Font _legendFont;

        private System.Drawing.Font _saPropertyValueFont;
        private System.Drawing.Font _saPropertyUnitFont;
        private System.Drawing.Font _saPropertyNameFont;
        private System.Drawing.Font _tmpErrorMsgFont;

        private Pen _borderPen;
        private Pen _minorGridPen;
        private Pen _spectrumPen;
        private Pen _minSpectrumPen;
        private Pen _maxSpectrumPen;
        private Pen _maskPen;
        private Pen _spectrumPenOverlay;
        private Pen _cursorPen;
        private Pen _trackingLinePen;
        private Pen _editOutlinePen;
        private SolidBrush _unitBrush;
        private SolidBrush _errorBrush;
        private SolidBrush _successBrush;
        private SolidBrush _REFBrush;
        private SolidBrush _BGFillBrush;
        private SolidBrush _trackingPolygonFillBrush;
        private SolidBrush _powerMarkerFillBrush;
        private SolidBrush _powerMarkerNameBrush;
        private SolidBrush _avgIndicatorBrush;
        private SolidBrush _labelColorBGDark;
        private SolidBrush _labelColorBG;
        private SolidBrush _labelColorBGLight;
        private SolidBrush _labelColorAxisUnit;
        private SolidBrush _labelColorUnitDark;
        private SolidBrush _labelColorUnit;
        private StringFormat _drawCenter;
        private StringFormat _drawRight;
        private StringFormat _drawLeft;

        /// <summary>
        /// Automatic RBW and VBW are not kept in these flags: RBWbool and VBWbool read and write
        /// SA.RbwAuto and SA.VbwAuto directly.
        /// </summary>
        private bool _powerMarkerEnabled = false, _LNAEnabled = false, _SignalIDEnabled = false, _AUTORBWEnabled = false, _AUTOVBWEnabled = false;
        /// <summary>
        /// Set to true whenever the power-marker center or bandwidth is moved by this class or
        /// through PMFreq.
        /// </summary>
        private bool _powerMarkerFreqChanged = false;
        /// <summary>
        /// The PMBW branch of getPropertyInEditValue applies its bandwidth limits only when this
        /// mode is 0.
        /// </summary>
        private int _powerMarkerMode = 0;
        /// <summary>
        /// Zero means the power marker has not been placed yet; the PM setter then moves it to the
        /// analyzer's center frequency.
        /// </summary>
        private int _powerMarkerFreq = 0;
        /// <summary>
        /// Initial power-marker bandwidth, in the same units as the analyzer frequencies; half of
        /// it is applied on each side of _powerMarkerFreq.
        /// </summary>
        private int _powerMarkerBw = 10000;
        private int _markerLabelsDrawn = 0;
        private int _horizontalAxisValuesShown = 0;
        private bool _showFreqOnMousePos;

        private float _markerSize = 12;
        private int _markerOutlineWidth = 2;

        private PointF _powerLabelLocation = new PointF(30, 15);
        private int _freqInfoRectWidth = 160;
        private int _freqInfoRectHeight = 29;

        private int _bwMarginDetectorUpSlopeThreshold = 10;

        private int _graphicsThreadTimeout = 20;
        private bool _showMiddleFreqLine = true;

        public float PiBValue = -1;

        /// <summary>
        /// resetMarkers replaces this list with a new one, so a reference to the old list stops
        /// tracking the display's markers.
        /// </summary>
        public List<SA_Marker> Markers = new List<SA_Marker>();
        /// <summary>
        /// Only Dark and File assign the pens and brushes. Any other style keeps the previous
        /// objects and only updates _style. Calling the method again picks up any changed trace,
        /// hold, mask and background colors from the application settings.
        /// </summary>
        public void setPensAndBrushes(SpectrumStyle style)
        {
            if (style == SpectrumStyle.Dark)
            {
                _borderPen = new Pen(new SolidBrush(ColorTranslator.FromHtml("#646464")), 2);
                _minorGridPen = new Pen(new SolidBrush(ColorTranslator.FromHtml("#2e2e2e")), 1);
                _spectrumPen = new Pen(new SolidBrush(SimpleSettings.AppSettings.TraceColor), 1);
                _minSpectrumPen = new Pen(new SolidBrush(SimpleSettings.AppSettings.MinHoldColor), 1);
                _maxSpectrumPen = new Pen(new SolidBrush(SimpleSettings.AppSettings.MaxHoldColor), 1);
                _maskPen = new Pen(new SolidBrush(SimpleSettings.AppSettings.MaskColor), 2);

                // Alpha 0 makes this overlay pen fully transparent while keeping the trace's RGB
                // values.
                _spectrumPenOverlay = new Pen(new SolidBrush(Color.FromArgb(0, SimpleSettings.AppSettings.TraceColor)), 1);

                _cursorPen = new Pen(new SolidBrush(ColorTranslator.FromHtml("#ff4e00")), 1);
                _trackingLinePen = new Pen(new SolidBrush(Color.Red), 1);
                _editOutlinePen = new Pen(new SolidBrush(Color.Red), 2);

                _unitBrush = new SolidBrush(Color.White);
                _REFBrush = new SolidBrush(ColorTranslator.FromHtml("#83e2be"));
                _errorBrush = new SolidBrush(ColorTranslator.FromHtml("#c71717"));
                _successBrush = new SolidBrush(ColorTranslator.FromHtml("#22FF22"));
                _BGFillBrush = new System.Drawing.SolidBrush(SimpleSettings.AppSettings.BackgroundColor);

                // Alpha 50 of 255 gives a faint white fill, so the trace stays visible under the
                // tracking polygon.
                _trackingPolygonFillBrush = new System.Drawing.SolidBrush(Color.FromArgb(50, Color.White));
                _powerMarkerFillBrush = new System.Drawing.SolidBrush(Color.FromArgb(180, ColorTranslator.FromHtml("#2e4e66")));
                _powerMarkerNameBrush = new System.Drawing.SolidBrush(ColorTranslator.FromHtml("#689fc8"));
                _avgIndicatorBrush = new System.Drawing.SolidBrush(Color.Yellow);

                _labelColorBGDark = new SolidBrush(ColorTranslator.FromHtml("#404040"));
                _labelColorBG = new SolidBrush(ColorTranslator.FromHtml("#545454"));
                _labelColorBGLight = new SolidBrush(ColorTranslator.FromHtml("#446665"));
                _labelColorAxisUnit = new SolidBrush(ColorTranslator.FromHtml("#60bab8"));
                _labelColorUnitDark = new SolidBrush(ColorTranslator.FromHtml("#bfbfbf"));
                _labelColorUnit = new SolidBrush(Color.White);
            }
            else if (style == SpectrumStyle.File)
            {
                _borderPen = new Pen(new SolidBrush(ColorTranslator.FromHtml("#646464")), 2);
                _minorGridPen = new Pen(new SolidBrush(ColorTranslator.FromHtml("#646464")), 1);
                _spectrumPen = new Pen(new SolidBrush(SimpleSettings.AppSettings.TraceColor), 1);
                _minSpectrumPen = new Pen(new SolidBrush(SimpleSettings.AppSettings.MinHoldColor), 1);
                _maxSpectrumPen = new Pen(new SolidBrush(SimpleSettings.AppSettings.MaxHoldColor), 1);
                _maskPen = new Pen(new SolidBrush(SimpleSettings.AppSettings.MaskColor), 2);
                _spectrumPenOverlay = new Pen(new SolidBrush(Color.FromArgb(0, SimpleSettings.AppSettings.TraceColor)), 1);
                _cursorPen = new Pen(new SolidBrush(ColorTranslator.FromHtml("#ff4e00")), 1);
                _trackingLinePen = new Pen(new SolidBrush(Color.Red), 1);
                _editOutlinePen = new Pen(new SolidBrush(Color.Red), 2);

                // File style uses black text and axis labels on light gray (#D4D4D4) label
                // backgrounds, instead of the white-on-dark scheme above.
                _unitBrush = new SolidBrush(Color.Black);
                _REFBrush = new SolidBrush(Color.Black);
                _errorBrush = new SolidBrush(ColorTranslator.FromHtml("#c71717"));
                _successBrush = new SolidBrush(ColorTranslator.FromHtml("#22FF22"));
                _BGFillBrush = new SolidBrush(SimpleSettings.AppSettings.BackgroundColor);

                _trackingPolygonFillBrush = new System.Drawing.SolidBrush(Color.FromArgb(50, Color.Gray));
                _powerMarkerFillBrush = new System.Drawing.SolidBrush(Color.FromArgb(180, ColorTranslator.FromHtml("#2e4e66")));
                _powerMarkerNameBrush = new System.Drawing.SolidBrush(ColorTranslator.FromHtml("#689fc8"));
                _avgIndicatorBrush = new System.Drawing.SolidBrush(Color.DarkGoldenrod);

                _labelColorBGDark = new SolidBrush(ColorTranslator.FromHtml("#D4D4D4"));
                _labelColorBG = new SolidBrush(ColorTranslator.FromHtml("#D4D4D4"));
                _labelColorBGLight = new SolidBrush(ColorTranslator.FromHtml("#D4D4D4"));
                _labelColorAxisUnit = new SolidBrush(ColorTranslator.FromHtml("#60bab8"));
                _labelColorUnitDark = new SolidBrush(Color.Black);
                _labelColorUnit = new SolidBrush(Color.Black);
            }
            // Stored even for styles that neither branch handles.
            _style = style;
        }

        /// <summary>
        /// Type 0 builds every font from one named system family in point sizes, with no legend
        /// font, so _legendFont keeps its earlier value. Any other type uses the three families
        /// from the constructor in pixel sizes and also creates _legendFont.
        /// </summary>
        private void setFonts(int type)
        {
            string drawerFamilyName = "Microsoft Sans Serif";

            if (type == 0)
            {
                _unitFont = new Font(drawerFamilyName, 10, FontStyle.Bold);
                _markerLabelFont = new Font(drawerFamilyName, 8, FontStyle.Bold);
                _markerTypeFont = new Font(drawerFamilyName, 10, FontStyle.Bold);
                _markerInfoFont = new Font(drawerFamilyName, 14, FontStyle.Bold);
                _unitLabelFont = new Font(drawerFamilyName, 11, FontStyle.Bold);
                _errorMsgFont = new Font(drawerFamilyName, 25, FontStyle.Bold);
                _saPropertyValueFont = new Font(drawerFamilyName, 18, FontStyle.Bold);
                _saPropertyUnitFont = new Font(drawerFamilyName, 16, FontStyle.Bold);
                _saPropertyNameFont = new Font(drawerFamilyName, 8, FontStyle.Bold);
                _tmpErrorMsgFont = new Font(drawerFamilyName, 22);
            }
            else
            {
                _unitFont = new Font(_fontSemibold, 12F, GraphicsUnit.Pixel);
                _markerLabelFont = new Font(_fontBold, 17F, FontStyle.Bold, GraphicsUnit.Pixel);
                _markerTypeFont = new Font(_fontBold, 15F, FontStyle.Bold, GraphicsUnit.Pixel);
                _markerInfoFont = new Font(_fontSemibold, 21F, GraphicsUnit.Pixel);
                _unitLabelFont = new Font(_fontCondensed, 16F, GraphicsUnit.Pixel);
                _errorMsgFont = new Font(_fontSemibold, 24F, GraphicsUnit.Pixel);
                _saPropertyValueFont = new Font(_fontBold, 24F, FontStyle.Bold, GraphicsUnit.Pixel);
                _saPropertyUnitFont = new Font(_fontCondensed, 20F, GraphicsUnit.Pixel);
                _legendFont = new Font(_fontBold, 20F, FontStyle.Bold, GraphicsUnit.Pixel);
                _saPropertyNameFont = new Font(_fontSemibold, 12F, GraphicsUnit.Pixel);
                _tmpErrorMsgFont = new Font(_fontSemibold, 24F, GraphicsUnit.Pixel);
            }
        }
        /// <summary>
        /// Each Load starts two new threads. IsBackground means neither thread keeps the process
        /// alive once the foreground threads end.
        /// </summary>
        private void SA_Display_Load(object sender, EventArgs e)
        {
            _graphicsThread = new Thread(new ThreadStart(procDrawGraphics));
            _graphicsThread.IsBackground = true;
            _graphicsThread.Start();

            _bufferUpdateThread = new Thread(new ThreadStart(procUpdateSpectrumBuffer));
            _bufferUpdateThread.IsBackground = true;
            _bufferUpdateThread.Start();           
        }
        /// <summary>
        /// Returning true for Left and Right makes these arrows reach the control's key handling
        /// instead of moving focus to another control. All other keys keep the base behavior.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Right || keyData == Keys.Left)
                return true;

            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// The handlers run synchronously on the calling thread, which can be the thread that
        /// raised SA's PropertyChanged.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {               
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Shifts the power-marker center so the window [freq - bw/2, freq + bw/2] lies inside
        /// start..stop, keeping the bandwidth. The lower edge is checked first. For example, with
        /// start 100,000,000, bw 10,000 and freq 100,002,000, the low edge 99,997,000 is below
        /// start, so freq becomes 100,005,000. If bw is wider than the span, only the lower edge is
        /// enforced.
        /// </summary>
        private void adjustPmMarkerCenter()
        {
            if (_powerMarkerFreq - _powerMarkerBw / 2 < SA.StartFrequency)
            {
                _powerMarkerFreq = (int)SA.StartFrequency + _powerMarkerBw / 2;
                _powerMarkerFreqChanged = true;
            }
            else if (_powerMarkerFreq + _powerMarkerBw / 2 > SA.EndFrequency)
            {
                _powerMarkerFreq = (int)SA.EndFrequency - _powerMarkerBw / 2;
                _powerMarkerFreqChanged = true;
            }
        }
        /// <summary>
        /// Shrinks the bandwidth, keeping the center, to twice the distance from the center to the
        /// edge it crosses. For example, with stop 200,000,000, freq 199,990,000 and bw 30,000, the
        /// high edge 200,005,000 is past stop, so bw becomes 2 × 10,000 = 20,000. Except on the
        /// Sub3 and V2 families, the result is then raised to at least 2000. The changed flag is
        /// set even when nothing moved.
        /// </summary>
        private void adjustPmMarkerBw()
        {
            if (_powerMarkerFreq + _powerMarkerBw / 2 > SA.EndFrequency)
            {
                _powerMarkerBw = ((int)SA.EndFrequency - _powerMarkerFreq) * 2;
            }
            else if (_powerMarkerFreq - _powerMarkerBw / 2 < SA.StartFrequency)
            {
                _powerMarkerBw = (_powerMarkerFreq - (int)SA.StartFrequency) * 2;
            }
            if (_powerMarkerBw < 2000)
            {
                if (SA.Family != SpectrumFamily.Sub3.ToString())
                {
                    if (SA.Family != SpectrumFamily.V2.ToString())
                        _powerMarkerBw = 2000;
                }
            }
            _powerMarkerFreqChanged = true;
        }
        /// <summary>
        /// Whenever the power marker has never been placed (freq 0), setting PM, whether to true or
        /// false, centers it on SA.CenterFrequency.
        /// </summary>
        public bool PM { get => _powerMarkerEnabled; set { _powerMarkerEnabled = value; if (_powerMarkerFreq == 0) { _powerMarkerFreq = (int)SA.CenterFrequency; _powerMarkerFreqChanged = true; } } }
        public bool RBWbool { get => SA.RbwAuto; set { SA.RbwAuto = value; } }
        public bool VBWbool { get => SA.VbwAuto; set { SA.VbwAuto = value; } }
        public bool LNAbool { get => _LNAEnabled; set { _LNAEnabled = value; } }
        public bool SignalIDbool { get => _SignalIDEnabled; set { _SignalIDEnabled = value; } }
        public int PM_Mode { get => _powerMarkerMode; set { _powerMarkerMode = value; } }
        /// <summary>
        /// Setting the center flags the change. Setting PMBw does not flag it and is not clamped
        /// here.
        /// </summary>
        public int PMFreq { get => _powerMarkerFreq; set { _powerMarkerFreq = value; _powerMarkerFreqChanged = true; } }
        public int PMBw { get => _powerMarkerBw; set { _powerMarkerBw = value; } }

        public SpectrumBuffer Buffer { get { return _buffer; } }
        public bool Resizing { get { return _resizing; } set { _resizing = value; } }
        public bool ShowMaskStatus { get { return _showMaskStatus; } set { _showMaskStatus = value; } }
        
        /// <summary>
        /// Builds names such as "Marker3Frequency" and "Marker3Type" from a marker id.
        /// </summary>
        public static string markerFreq(int markerId) { return "Marker" + markerId.ToString() + "Frequency"; }
        public static string markerType(int markerId) { return "Marker" + markerId.ToString() + "Type"; }
        /// <summary>
        /// -1 gives plain "Marker". resetMarkers passes the zero-based index, so the marker with id
        /// 1 is named "Marker0".
        /// </summary>
        public static string markerName(int markerId) { if (markerId == -1) return "Marker"; else return "Marker" + markerId; }

        /// <summary>
        /// Maps indexes 0 to 9 to letters, going from "I" straight to "K". An index outside 0 to 9
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static string markerShortName(int markerId)
        {
            string[] easyNames = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "K" };
            return easyNames[markerId];

        }

        /// <summary>
        /// Text of the value being edited. It is replaced with getPropertyInEditValue's result on
        /// every assignment to PropertyInEdit.
        /// </summary>
        private string _valueInEdit = "";
        
        private void setMarkerColors()
        {
            // Ten colors, one per marker letter and per M1 to M10 edit target.
            _markerColors = new SolidBrush[] { new SolidBrush(ColorTranslator.FromHtml("#0061d8")),
                                           new SolidBrush(ColorTranslator.FromHtml("#44a100")),
                                           new SolidBrush(ColorTranslator.FromHtml("#ef2700")),
                                           new SolidBrush(ColorTranslator.FromHtml("#ea00ff")),
                                           new SolidBrush(ColorTranslator.FromHtml("#00b2b4")),
                                           new SolidBrush(ColorTranslator.FromHtml("#ee780f")),
                                           new SolidBrush(ColorTranslator.FromHtml("#5d2bee")),
                                           new SolidBrush(ColorTranslator.FromHtml("#bcd200")),
                                           new SolidBrush(ColorTranslator.FromHtml("#327276")),
                                           new SolidBrush(ColorTranslator.FromHtml("#64002f"))};
        }
        
        /// <summary>
        /// Reads the volatile _overlayProgress, so other threads see the latest value written.
        /// </summary>
        public int OverlayDrawProgress { get { return _overlayProgress; } }

        /// <summary>
        /// All three formats center text vertically and differ only in horizontal alignment:
        /// center, right (Far) or left (Near).
        /// </summary>
        private void setDrawFormats()
        {
            _drawCenter = new StringFormat();
            _drawCenter.Alignment = StringAlignment.Center;
            _drawCenter.LineAlignment = StringAlignment.Center;

            _drawRight = new StringFormat();
            _drawRight.Alignment = StringAlignment.Far;
            _drawRight.LineAlignment = StringAlignment.Center;

            _drawLeft = new StringFormat();
            _drawLeft.Alignment = StringAlignment.Near;
            _drawLeft.LineAlignment = StringAlignment.Center;

        }
        /// <summary>
        /// The first marker has no delta parent, and every later marker gets Markers[0] as its
        /// delta parent. For Count 5, ids run 1 to 5 and names run "Marker0" to "Marker4". A Count
        /// of 0 leaves an empty list.
        /// </summary>
        public void resetMarkers(int Count)
        {
            Markers = new List<SA_Marker>();
            for (int i = 0; i < Count; i++)
            {
                SA_Marker deltaParent = null;
                if (i > 0) { deltaParent = Markers[0]; }
                Markers.Add(new SA_Marker(i + 1, markerName(i), deltaParent));
            }
        }

        #region Graphics related methods 
        /// <summary>
        /// Maps a (frequency, power) point to pixels with the origin at the rectangle's
        /// bottom-left. X is scaled linearly across the span and is not clamped. Power above
        /// MaximumPower is pinned to the top edge, power below MinimumPower is pinned to the bottom
        /// edge, and power in between is scaled linearly upward from the bottom.
        /// </summary>
        private Point specPointToScreen(Point pointOnSpectrum, Rectangle _specRect)
        {
            Point pointOnScreen = new Point();
            Point zero = new Point(_specRect.X, _specRect.Y + _specRect.Height);
            pointOnScreen.X = zero.X + (int)((_specRect.Width) / (SA.EndFrequency - SA.StartFrequency) * (pointOnSpectrum.X - SA.StartFrequency));

            if (pointOnSpectrum.Y > SA.MaximumPower)
            {
                pointOnScreen.Y = zero.Y - _specRect.Height;
            }
            else if (pointOnSpectrum.Y < SA.MinimumPower)
            {
                pointOnScreen.Y = zero.Y;
            }
            else
            {
                pointOnScreen.Y = zero.Y - (int)((float)((_specRect.Height) / (SA.MaximumPower - SA.MinimumPower)) * (pointOnSpectrum.Y - SA.MinimumPower));
            }
            return pointOnScreen;
        }
        /// <summary>
        /// Inverse of specPointToScreen, without clamping. With a rectangle at X 50, Y 20, width
        /// 1000 and height 400, the screen point (550, 220) gives X = 500/1000 = 0.5 and Y = (400 -
        /// 200)/400 = 0.5, so mid-span frequency and mid-range power. Points outside the rectangle
        /// give values beyond the displayed range.
        /// </summary>
        private PointF pointFromScreen(PointF pointOnScreen, Rectangle _specRect)
        {
            float X = (pointOnScreen.X - _specRect.X) / (_specRect.Width);
            float Y = ((_specRect.Height) - (pointOnScreen.Y - _specRect.Y)) / (_specRect.Height);
            float frequency = SA.StartFrequency + (SA.EndFrequency - SA.StartFrequency) * X;
            float power = SA.MinimumPower + (SA.MaximumPower - SA.MinimumPower) * Y;
            return new PointF(frequency, power);
        }

        /// <summary>
        /// Finds the X where the line through p1 and p2 reaches power y. For p1 (10, -80), p2 (20,
        /// -60) and y -70: 10 + 10/20 × 10 = 15. A horizontal segment gives an infinite X, and then
        /// (0, 0) is returned.
        /// </summary>
        private PointF getInterpolatedPointByValue(PointF p1, PointF p2, float y)
        {
            //interpolates a middle point by taking 2 points and a power
            PointF res = new PointF();
            res.Y = y;
            float deltX = p2.X - p1.X;
            float deltY = p2.Y - p1.Y;
            res.X = p1.X + deltX / deltY * (y - p1.Y);
            if (float.IsInfinity(res.X)) { return new PointF(); }
            return res;
        }

        /// <summary>
        /// Finds the power at frequency x on the line through p1 and p2. For p1 (10, -80), p2 (20,
        /// -60) and x 12: -80 + 20/10 × 2 = -76. Equal X values give an infinite result, and then
        /// (0, 0) is returned.
        /// </summary>
        private PointF getInterpolatedPointByFrequency(PointF p1, PointF p2, float x)
        {
            //interpolates a middle point by taking 2 points and a frequency

            PointF res = new PointF();
            res.X = x;
            float deltX = p2.X - p1.X;
            float deltY = p2.Y - p1.Y;
            res.Y = p1.Y + deltY / deltX * (x - p1.X);
            if (float.IsInfinity(res.Y)) { return new PointF(); }
            return res;
        }
        #endregion

        #region Edit mode
        /// <summary>
        /// Reset to 0 each time a new property is selected for editing.
        /// </summary>
        private int _propertyInEditState = 0;
        SolidBrush[] _propertyInEditColors = new SolidBrush[] {new SolidBrush(Color.FromArgb(255, 0, 180, 187)),
                                                       new SolidBrush(ColorTranslator.FromHtml("#14b70c")),
                                                       new SolidBrush(ColorTranslator.FromHtml("#8300ae")),
                                                       new SolidBrush(ColorTranslator.FromHtml("#c10e0e"))};

        /// <summary>
        /// Blink timing in seconds: half a second on, a quarter second off.
        /// </summary>
        private float _blinkOnSeconds = 0.5f;
        private float _blinkOffSeconds = 0.25f;
        private bool _blinkOn = true;
        private DateTime _lastBlinkChange = DateTime.Now;
        
        /// <summary>
        /// The value must be stored before getPropertyInEditValue runs, because that method
        /// switches on _propertyInEdit. Assigning the same value again still refreshes the text and
        /// raises the notification.
        /// </summary>
        public SAProperty PropertyInEdit
        {
            get { return _propertyInEdit; }
            set
            {
                _propertyInEdit = value;
                _editStart = false;
                _valueInEdit = getPropertyInEditValue();
                _propertyInEditState = 0;
                NotifyPropertyChanged("property_in_edit");
            }
        }
        private SAProperty _propertyInEdit;

        /// <summary>
        /// Returns the current value of the edited property as text. Marker entries use each
        /// marker's adjusted frequency, and properties not listed return "0". The PMBW case has
        /// side effects when the power-marker mode is 0. The bandwidth is clamped to the span and
        /// to 17,000,000. Below 1000, V1 raises it to 1000, while Sub3 and V2 raise it to the
        /// resolution bandwidth if it is smaller. The center is then re-fitted.
        /// </summary>
        private string getPropertyInEditValue()
        {
            switch (_propertyInEdit)
            {
                case SAProperty.M1: return SA.getFreqString(Markers[0].getAdjustedFrequency(), false);
                case SAProperty.M2: return SA.getFreqString(Markers[1].getAdjustedFrequency(), false);
                case SAProperty.M3: return SA.getFreqString(Markers[2].getAdjustedFrequency(), false);
                case SAProperty.M4: return SA.getFreqString(Markers[3].getAdjustedFrequency(), false);
                case SAProperty.M5: return SA.getFreqString(Markers[4].getAdjustedFrequency(), false);
                case SAProperty.M6: return SA.getFreqString(Markers[5].getAdjustedFrequency(), false);
                case SAProperty.M7: return SA.getFreqString(Markers[6].getAdjustedFrequency(), false);
                case SAProperty.M8: return SA.getFreqString(Markers[7].getAdjustedFrequency(), false);
                case SAProperty.M9: return SA.getFreqString(Markers[8].getAdjustedFrequency(), false);
                case SAProperty.M10: return SA.getFreqString(Markers[9].getAdjustedFrequency(), false);
                case SAProperty.PMFreq: return SA.getFreqString(PMFreq, false);
                case SAProperty.PMBW:
                    {
                        if (_powerMarkerMode == 0)
                        {
                            // For example, a span of 5,000,000 with bw 8,000,000 cuts bw to
                            // 5,000,000 before the 17,000,000 cap is checked.
                            if (_powerMarkerBw > SA.Span)
                                _powerMarkerBw = (int)SA.Span;
                            if (_powerMarkerBw > 17000000)
                                _powerMarkerBw = 17000000;
                            if (_powerMarkerBw < 1000)
                            {
                                if (SA.Family == SpectrumFamily.V1.ToString())
                                {
                                    _powerMarkerBw = 1000;
                                }
                                else if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
                                {
                                    if (_powerMarkerBw < SA.ResolutionBandwidth)
                                    { _powerMarkerBw = SA.ResolutionBandwidth; }
                                }
                            }
                            // Runs after the bandwidth limits, so the center is fitted to the
                            // final bandwidth.
                            adjustPmMarkerCenter();
                        }
                        // Bandwidth is shown through the MHz formatter; the other frequency
                        // entries use getFreqString.
                        return SA.getFreqStringMhz(_powerMarkerBw, false);
                    }
                case SAProperty.Center: return SA.getFreqString(SA.CenterFrequency, false);
                case SAProperty.Span: return SA.getFreqString(SA.Span, false);
                case SAProperty.Start: return SA.getFreqString(SA.StartFrequency, false);
                case SAProperty.Stop: return SA.getFreqString(SA.EndFrequency, false);
                case SAProperty.RefOffset: return SA.RefOffset.ToString();
                case SAProperty.MaxLevel: return SA.MaximumPower.ToString();
                case SAProperty.MinLevel: return SA.MinimumPower.ToString();
                // Without a reference line, the start frequency is shown as the default.
                case SAProperty.RefLineFreq:
                    {
                        if (SA.RefLine != null)
                        {
                            return SA.getFreqString(SA.RefLine.LocationOnSpectrum.X, false);
                        }
                        else
                        {
                            return SA.getFreqString(SA.StartFrequency, false);
                        }
                    }
                // Without a reference line, the maximum power level is shown as the default.
                case SAProperty.RefLineLevel:
                    {
                        if (SA.RefLine != null)
                        {
                            return SA.RefLine.LocationOnSpectrum.Y.ToString();
                        }
                        else
                        {
                            return SA.MaximumPower.ToString();
                        }
                    }
                case SAProperty.RBW:
                    return SA.ResolutionBandwidth.ToString();
                case SAProperty.VBW:
                    return SA.VideoBandwidth.ToString();
                case SAProperty.Attenuation: return SA.Attenuation.ToString();
                case SAProperty.LNA: return SA.Lna.ToString();
                case SAProperty.SignalID: return SA.SignID.ToString();
                case SAProperty.Gain: return SA.Gain.ToString();
                default: return "0";
            }
        }

        #endregion

        #region Mouse handling
        /// <summary>
        /// Cleared whenever PropertyInEdit is assigned.
        /// </summary>
        bool _editStart = false;

        #endregion

        #region MinMax Hold Image funcions
        Bitmap _minMaxHoldImg = null;

        #endregion

        #region Overlay functions
        Thread _overlayDrawProcess = null;
        Bitmap _overlay = null;
        Bitmap _exportOverlay = null;
        /// <summary>
        /// Volatile so a write from one thread is seen by reads on other threads without a lock.
        /// </summary>
        volatile int _overlayProgress = 0;
        float[] _overlayParams = new float[8];
        /// <summary>
        /// Starts true; volatile because the flag is shared between threads.
        /// </summary>
        private volatile bool _stopOverlayCalc = true;
        private volatile int _activeOverlayThreads = 0;
        #endregion

        #region Import Mask functions
        private int _activeImportId = -1;
        private bool _maskPassed = true;
        private bool _showMaskStatus = true;
        #endregion

        # region Thread funcions
        /// <summary>
        /// Read and written through the Resizing property.
        /// </summary>
        private bool _resizing = false;
        Thread _graphicsThread = null;
        Thread _bufferUpdateThread = null;
        /// <summary>
        /// Assigned once in the constructor; every frequency, power and family check in this class
        /// reads from it.
        /// </summary>
        TelnoZa SA;
        /// <summary>
        /// Exposed through Buffer. Its WriteLock guards the IsReady changes made in
        /// SA_PropertyChanged.
        /// </summary>
        SpectrumBuffer _buffer;
        Size currentSize;
        PrivateFontCollection privateFontCollection = new PrivateFontCollection();
        /// <summary>
        /// The three families are supplied by the constructor and used only by the pixel-size
        /// branch of setFonts.
        /// </summary>
        FontFamily _fontBold;
        FontFamily _fontCondensed;
        FontFamily _fontSemibold = null;
        SpectrumStyle _style;
        #endregion
    }
}
