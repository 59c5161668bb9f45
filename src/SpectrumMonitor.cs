using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// A monitoring configuration (.smmc, one key=value per line): the markers, power in band and
    /// trace settings it applies, the power-in-band target and what the reader thread saves while
    /// it is active (TelnoZa.monitor). It also keeps the results page
    /// ResultsDir\MONITORING_&lt;StartTime:SCC_FORMAT&gt;.html.
    /// </summary>
    public class SpectrumMonitor
    {
        public static string FILE_EXTENSION = "smmc";
        public static string DIR_FORMAT = "yyyy_MM_dd";
        public static string SCC_FORMAT = "yyyy_MM_dd_HH_mm_ss_fff";
        const int MARKER_COUNT = 10;

        TelnoZa _sa;
        // Settings applied to the display and the device (frequencies in kHz, -1 = PiB off)
        float _startFrequency, _endFrequency;
        int _rbw, _vbw, _sampleCount;
        Detector _detector;
        ValueHoldMode _holdMode;
        Marker[] _markerTypes = new Marker[MARKER_COUNT];
        int[] _markerFreqs = new int[MARKER_COUNT];
        int _pmFreq = -1, _pmBw = -1;
        // Result rows of the page, newest first
        List<string> _results = new List<string>();
        object _pageLock = new object();

        public SA_Display SAPanel { get; set; }
        /// <summary>Power in band target (dBm) and allowed deviation (dB); null = no check.</summary>
        public int? PibTarget { get; set; }
        public int? PibDelta { get; set; }
        /// <summary>"pib", "mask" or "all": which sweeps are saved.</summary>
        public string SaveMode { get; set; } = "mask";
        /// <summary>Minimum time between two saves, seconds.</summary>
        public int SaveInterval { get; set; } = 10;
        public bool SaveImages { get; set; } = true;
        public bool SaveAtAlertEnd { get; set; } = true;
        public int MaxViolations { get; set; } = 10;
        public bool LCDOn { get; set; } = true;
        public string ResultsDir { get; set; } = SAMainWnd.WORKING_DIR + "\\Monitoring";
        public DateTime StartTime { get; set; } = DateTime.Now;
        public DateTime LastSave { get; set; } = DateTime.MinValue;
        public bool LastSweepFailed { get; set; }
        public Dictionary<string, object> Statistics { get; } = new Dictionary<string, object>
        {
            { "Sweeps", 0 }, { "PiB Fails", 0 }, { "Mask Fails", 0 }, { "Files Saved", 0 }, { "Files Saved Today", 0 }
        };

        /// <summary>
        /// Starts from the analyzer's current trace settings and, when a monitor is active, its
        /// monitoring settings.
        /// </summary>
        SpectrumMonitor(TelnoZa sa)
        {
            _sa = sa;
            _startFrequency = sa.StartFrequency;
            _endFrequency = sa.EndFrequency;
            _rbw = sa.ResolutionBandwidth;
            _vbw = sa.VideoBandwidth;
            _detector = sa.Detect_mode;
            _holdMode = sa.HoldMode;
            _sampleCount = sa.SampleCount;
            SpectrumMonitor active = sa.monitor;
            if (active != null)
            {
                PibTarget = active.PibTarget;
                PibDelta = active.PibDelta;
                SaveMode = active.SaveMode;
                SaveInterval = active.SaveInterval;
                SaveImages = active.SaveImages;
                SaveAtAlertEnd = active.SaveAtAlertEnd;
                MaxViolations = active.MaxViolations;
                LCDOn = active.LCDOn;
                ResultsDir = active.ResultsDir;
            }
        }

        /// <summary>The current markers and power in band (pmFreq/pmBw -1 = off) of the display.</summary>
        public static SpectrumMonitor FromSM(TelnoZa sa, List<SA_Marker> markers, int pmFreq, int pmBw)
        {
            SpectrumMonitor sm = new SpectrumMonitor(sa);
            for (int i = 0; i < markers.Count && i < MARKER_COUNT; i++)
            {
                sm._markerTypes[i] = markers[i].Type;
                sm._markerFreqs[i] = markers[i].LocationOnSpectrum.X;
            }
            sm._pmFreq = pmFreq;
            sm._pmBw = pmBw;
            return sm;
        }

        /// <summary>
        /// Reads an .smmc file; keys it lacks keep the current settings, markers it lacks are off.
        /// Throws on a line that is not key=value, an unknown key or a bad value.
        /// </summary>
        public static SpectrumMonitor FromFile(TelnoZa sa, string path, SA_Display panel = null)
        {
            SpectrumMonitor sm = new SpectrumMonitor(sa);
            sm.SAPanel = panel;
            int keys = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line == "" || line.StartsWith("#"))
                    continue;
                int eq = line.IndexOf('=');
                if (eq < 1)
                    throw new FormatException("Line \"" + line + "\" is not key=value");
                sm.setValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                keys++;
            }
            if (keys == 0)
                throw new FormatException("No settings in " + path);
            return sm;
        }

        void setValue(string key, string v)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            for (int i = 0; i < MARKER_COUNT; i++)
            {
                if (key == SA_Display.markerType(i)) { _markerTypes[i] = (Marker)Enum.Parse(typeof(Marker), v); return; }
                if (key == SA_Display.markerFreq(i)) { _markerFreqs[i] = int.Parse(v, ic); return; }
            }
            switch (key)
            {
                case "StartFrequency": _startFrequency = float.Parse(v, ic); break;
                case "EndFrequency": _endFrequency = float.Parse(v, ic); break;
                case "RBW": _rbw = int.Parse(v, ic); break;
                case "VBW": _vbw = int.Parse(v, ic); break;
                case "Detector": _detector = (Detector)Enum.Parse(typeof(Detector), v); break;
                case "HoldMode": _holdMode = (ValueHoldMode)Enum.Parse(typeof(ValueHoldMode), v); break;
                case "SampleCount": _sampleCount = int.Parse(v, ic); break;
                case "PMFreq": _pmFreq = int.Parse(v, ic); break;
                case "PMBw": _pmBw = int.Parse(v, ic); break;
                case "PibTarget": PibTarget = v == "" ? (int?)null : int.Parse(v, ic); break;
                case "PibDelta": PibDelta = v == "" ? (int?)null : int.Parse(v, ic); break;
                case "SaveMode":
                    if (v != "pib" && v != "mask" && v != "all")
                        throw new FormatException("Unknown SaveMode " + v);
                    SaveMode = v;
                    break;
                case "SaveInterval": SaveInterval = int.Parse(v, ic); break;
                case "SaveImages": SaveImages = bool.Parse(v); break;
                case "SaveAtAlertEnd": SaveAtAlertEnd = bool.Parse(v); break;
                case "MaxViolations": MaxViolations = int.Parse(v, ic); break;
                case "LCDOn": LCDOn = bool.Parse(v); break;
                case "ResultsDir": ResultsDir = v; break;
                default: throw new FormatException("Unknown key " + key);
            }
        }

        /// <summary>Writes the configuration to path (unless null) and returns its text.</summary>
        public string saveConfig(string path)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# " + AppRes.AppName + " monitoring configuration");
            sb.AppendLine("StartFrequency=" + _startFrequency.ToString(ic));
            sb.AppendLine("EndFrequency=" + _endFrequency.ToString(ic));
            sb.AppendLine("RBW=" + _rbw.ToString(ic));
            sb.AppendLine("VBW=" + _vbw.ToString(ic));
            sb.AppendLine("Detector=" + _detector);
            sb.AppendLine("HoldMode=" + _holdMode);
            sb.AppendLine("SampleCount=" + _sampleCount.ToString(ic));
            for (int i = 0; i < MARKER_COUNT; i++)
            {
                if (_markerTypes[i] == Marker.None)
                    continue;
                sb.AppendLine(SA_Display.markerType(i) + "=" + _markerTypes[i]);
                sb.AppendLine(SA_Display.markerFreq(i) + "=" + _markerFreqs[i].ToString(ic));
            }
            sb.AppendLine("PMFreq=" + _pmFreq.ToString(ic));
            sb.AppendLine("PMBw=" + _pmBw.ToString(ic));
            sb.AppendLine("PibTarget=" + (PibTarget.HasValue ? PibTarget.Value.ToString(ic) : ""));
            sb.AppendLine("PibDelta=" + (PibDelta.HasValue ? PibDelta.Value.ToString(ic) : ""));
            sb.AppendLine("SaveMode=" + SaveMode);
            sb.AppendLine("SaveInterval=" + SaveInterval.ToString(ic));
            sb.AppendLine("SaveImages=" + SaveImages);
            sb.AppendLine("SaveAtAlertEnd=" + SaveAtAlertEnd);
            sb.AppendLine("MaxViolations=" + MaxViolations.ToString(ic));
            sb.AppendLine("LCDOn=" + LCDOn);
            sb.AppendLine("ResultsDir=" + ResultsDir);
            string text = sb.ToString();
            if (path != null)
                File.WriteAllText(path, text);
            return text;
        }

        /// <summary>
        /// Applies the trace settings to the device, the markers and power in band to the display,
        /// and makes this the active monitor (a new one starts a new results page).
        /// </summary>
        public void applyToSA(SA_Display panel)
        {
            SAPanel = panel;
            _sa.StartFrequency = _startFrequency;
            _sa.EndFrequency = _endFrequency;
            _sa.ResolutionBandwidth = _rbw;
            _sa.VideoBandwidth = _vbw;
            _sa.Detect_mode = _detector;
            _sa.HoldMode = _holdMode;
            _sa.SampleCount = _sampleCount;
            for (int i = 0; i < panel.Markers.Count; i++)
            {
                Marker type = i < MARKER_COUNT ? _markerTypes[i] : Marker.None;
                if (type == Marker.None)
                    panel.Markers[i].set(Marker.None);
                else
                    panel.Markers[i].set(type, _markerFreqs[i], panel.Buffer != null ? panel.Buffer.Points : null, (int)_sa.FrequencyStep);
            }
            panel.PM_Mode = (int)PowerMarkerMode.FixedPosition;
            if (_pmFreq != -1)
            {
                panel.PMBw = _pmBw;
                panel.PMFreq = _pmFreq;
            }
            panel.PM = _pmFreq != -1;
            if (_sa.monitor != this)
                StartTime = DateTime.Now;
            _sa.monitor = this;
        }

        /// <summary>Adds one saved sweep to the results page.</summary>
        public void pushResult(DateTime time, List<string> violations, string imagePath, bool ok)
        {
            StringBuilder v = new StringBuilder();
            // violations holds frequency (MHz) and delta pairs
            for (int i = 0; i + 1 < violations.Count; i += 2)
                v.Append(WebUtility.HtmlEncode(violations[i] + " MHz: " + violations[i + 1] + " dB")).Append("<br>");
            string file = "-";
            if (imagePath != "")
            {
                string scc = imagePath.Substring(0, imagePath.Length - 4) + ".scc";
                if (SaveImages && File.Exists(imagePath))
                    file = "<a href=\"" + link(imagePath) + "\"><img src=\"" + link(imagePath) + "\" width=\"320\"></a>";
                else if (File.Exists(scc))
                    file = "<a href=\"" + link(scc) + "\">" + WebUtility.HtmlEncode(Path.GetFileName(scc.Replace('\\', '/'))) + "</a>";
            }
            string status = ok ? "OK" : SaveMode == "all" ? "SAVED" : "FAIL";
            lock (_pageLock)
            {
                _results.Insert(0, "<tr class=\"" + status + "\"><td>" + time.ToString(TelnoZa.FORMAT_DATE_TIME) + "</td><td>" + status + "</td><td>" + v + "</td><td>" + file + "</td></tr>");
                writePage();
            }
        }

        /// <summary>Rewrites the results page with the current statistics.</summary>
        public void pushSummary()
        {
            lock (_pageLock)
                writePage();
        }

        // Link to a result file relative to the page in ResultsDir.
        string link(string path)
        {
            if (path.StartsWith(ResultsDir))
                path = path.Substring(ResultsDir.Length).TrimStart('\\', '/');
            return WebUtility.HtmlEncode(path.Replace('\\', '/'));
        }

        void writePage()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"30\">");
            sb.AppendLine("<title>Monitoring " + StartTime.ToString(TelnoZa.FORMAT_DATE_TIME) + "</title>");
            sb.AppendLine("<style>body{font-family:sans-serif} td,th{border:1px solid #999;padding:3px 8px} table{border-collapse:collapse} tr.FAIL{background:#fdd} tr.OK{background:#dfd}</style></head><body>");
            sb.AppendLine("<h2>" + WebUtility.HtmlEncode(AppRes.AppName) + " monitoring since " + StartTime.ToString(TelnoZa.FORMAT_DATE_TIME) + "</h2>");
            sb.AppendLine("<table><tr><th>Updated</th><td>" + DateTime.Now.ToString(TelnoZa.FORMAT_DATE_TIME) + "</td></tr>");
            sb.AppendLine("<tr><th>PiB target</th><td>" + (PibTarget.HasValue ? PibTarget + " dBm &plusmn; " + (PibDelta.HasValue ? PibDelta.ToString() : "-") + " dB" : "-") + "</td></tr>");
            sb.AppendLine("<tr><th>Save mode</th><td>" + WebUtility.HtmlEncode(SaveMode) + ", every " + SaveInterval + " s at most</td></tr>");
            foreach (KeyValuePair<string, object> s in Statistics)
                sb.AppendLine("<tr><th>" + s.Key + "</th><td>" + s.Value + "</td></tr>");
            sb.AppendLine("</table><h3>Results</h3><table><tr><th>Time</th><th>Status</th><th>Violations</th><th>File</th></tr>");
            foreach (string row in _results)
                sb.AppendLine(row);
            sb.AppendLine("</table></body></html>");
            // Called on the reader thread: a page that cannot be written must not end it.
            try
            {
                Directory.CreateDirectory(ResultsDir);
                File.WriteAllText(ResultsDir + "\\MONITORING_" + StartTime.ToString(SCC_FORMAT) + ".html", sb.ToString());
            }
            catch (Exception ex)
            {
                _sa.log("Monitoring results page not written: " + ex.Message);
            }
        }
    }
}
