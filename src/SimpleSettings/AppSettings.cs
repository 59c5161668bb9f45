/*
 * Keeps application settings as name/value pairs in a static dictionary that is loaded from a text
 * file, read and written through typed static properties, and written back to disk. Refresh fills
 * the dictionary from the file. The private get helpers turn stored text into typed values and
 * insert defaults for missing names, while setSetting replaces values. Every insertion or
 * replacement sets the shared _changed flag that Save checks. Call Refresh before reading
 * properties, since it replaces the dictionary and discards values set before it; changes reach
 * disk only through Save.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.IO;
using SpectrumAnalyzerControl;
using System.Windows.Forms;
using System.Globalization;

namespace SimpleSettings
{
    public class AppSettings
    {
        /// <summary>
        /// Marker pair of the older file layout, where entries sit between these markers; Refresh
        /// detects the start marker and splits on both.
        /// </summary>
        private static string _paramStart = "#{";
        private static string _paramEnd = "}*";

        /// <summary>
        /// Looked up first in a subfolder named after AppRes.AppName under the user's Personal
        /// folder, then beside the executable.
        /// </summary>
        private static string _cfgFile = "app_settings.txt";

        /// <summary>
        /// Values read from the file are strings, while values set at run time keep their own type
        /// (bool, int, Color, string) until Save turns them into text.
        /// </summary>
        static Dictionary<string, object> _settings = new Dictionary<string, object>();
        /// <summary>
        /// Set whenever a value is added or replaced; Save writes only while it is true.
        /// </summary>
        static bool _changed = false;

        //Refresh stored settings data
        public static void Refresh()
        {
            // A new dictionary drops every value set since the last load, saved or not.
            _settings = new Dictionary<string, object>();
            FileStream fs = null;
            string input = "";

            // Open and read errors are swallowed, leaving input empty so that nothing is
            // registered.
            try
            {
                //Attempt to read settings file
                if (File.Exists(@Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + AppRes.AppName + "\\" + _cfgFile))
                    fs = new FileStream(@Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + AppRes.AppName + "\\" + _cfgFile, FileMode.Open);
                else
                    if (File.Exists(@Application.StartupPath + "\\" + _cfgFile))
                    fs = new FileStream(@Application.StartupPath + "\\" + _cfgFile, FileMode.Open);

                // With neither file present the method returns here with an empty dictionary and
                // leaves _changed as it was.
                if (fs == null)
                    return;

                //Register setting value pairs
                byte[] bData = new byte[fs.Length];
                fs.Read(bData, 0, (int)fs.Length);

                // The whole file is decoded as UTF-8 from a single read.
                input = UTF8Encoding.UTF8.GetString(bData);
            }
            catch
            {
            }

            try
            {
                if (fs != null)
                    fs.Close();
            }
            catch
            {
            }
            if (input.Length > 0)
            {
                // The current layout has one name=value per line, and RemoveEmptyEntries drops
                // blank lines.
                string[] arrStr = input.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // If the start marker appears anywhere, the split on both markers replaces the
                // line split, so text between entries, such as line breaks, becomes items of its
                // own; whitespace-only items are skipped below.
                if (input.Contains(_paramStart))
                    arrStr = input.Split(new string[] { _paramStart, _paramEnd }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in arrStr)
                {
                    try
                    {
                        if (item.Trim().Length > 0)
                        {
                            string name = item.Split('=')[0].Trim();
                            // The value is what follows the name once leading whitespace and '='
                            // signs are removed: for "  Port = COM3" the name is "Port", and the
                            // remainder " = COM3" becomes "COM3". A value that contains '=' keeps
                            // it, because only the name is cut at the first '='.
                            string val = item.TrimStart().Substring(name.Length).TrimStart().TrimStart('=').TrimStart();

                            // A repeated name makes Add throw, and the catch keeps the first
                            // value.
                            _settings.Add(name, val);
                        }
                    }
                    catch
                    {
                    }

                }
                // convert existing config file to new format
                if (input.Contains(_paramStart))
                {
                    // Marking the data changed forces Save to rewrite the file in the line layout;
                    // a successful Save clears the flag itself, so the return skips the reset
                    // below.
                    _changed = true;
                    Save();
                    return;
                }
            }
            _changed = false;
        }
        //Store settings data
        public static bool Save()
        {
            // There is nothing to write when no value was added or replaced since the last load or
            // save.
            if (!_changed)
                return true;

            StringBuilder builder = new StringBuilder();

            foreach (string key in _settings.Keys)
            {
                builder.Append(key + "=");
                // Doubles use invariant culture so getDoubleValue reads them back with '.' as the
                // decimal separator under any locale. Other values use ToString, so a bool becomes
                // "True" and a FromArgb Color becomes "Color [A=255, R=31, G=31, B=31]", the text
                // getColor parses.
                if (_settings[key] is double)
                    builder.Append(((double)_settings[key]).ToString(CultureInfo.InvariantCulture));
                else if (_settings[key] != null)
                    builder.Append(_settings[key].ToString());
                else
                    builder.Append("");
                // Each entry ends with CR LF, matching the line split in Refresh.
                builder.Append("\r\n");
            }

            var settingsDirname = Application.LocalUserAppDataPath;

            StreamWriter sw = null;
            try
            {
                // The Personal-folder location is tried first; if this write throws, for example
                // because the folder does not exist, the catch falls back to the executable's
                // folder.
                sw = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + AppRes.AppName + "\\" + _cfgFile, false);

                sw.Write(builder.ToString());
                sw.Flush();
                sw.Close();
            }
            catch
            {
                // The writer may never have been created, so closing it is guarded too.
                try
                {
                    sw.Close();
                }
                catch
                {
                }
                try
                {
                    sw = new StreamWriter(@Application.StartupPath + "\\" + _cfgFile, false);
                    sw.Write(builder.ToString());
                    sw.Flush();
                    sw.Close();
                }
                catch
                {
                    try
                    {
                        sw.Close();
                    }
                    catch
                    {
                    }
                    // When both locations fail, _changed stays set, so a later Save tries again.
                    return false;
                }
            }
            _changed = false;
            return true;
        }
        //Default value checking
        static double getDoubleValue(string name, double defaultValue)
        {
            // A stored value that cannot be converted yields the default without altering the
            // stored text; a missing name gets the default inserted and marked changed, so the
            // next Save writes it out.
            double val = 0;
            if (_settings.ContainsKey(name))
            {
                try
                {
                    val = Convert.ToDouble(_settings[name], CultureInfo.InvariantCulture);
                }
                catch
                {
                    val = defaultValue;
                }
            }
            else
            {
                _settings.Add(name, defaultValue);
                _changed = true;
                return defaultValue;
            }
            return val;
        }
        static int getIntValue(string name, int defaultValue)
        {
            // Same pattern as getDoubleValue: Convert.ToInt32 accepts both a stored int and file
            // text such as "40", but "40.5" throws and falls back to the default.
            int val = 0;
            if (_settings.ContainsKey(name))
            {
                try
                {
                    val = Convert.ToInt32(_settings[name], CultureInfo.InvariantCulture);
                }
                catch
                {
                    val = defaultValue;
                }
            }
            else
            {
                _settings.Add(name, defaultValue);
                _changed = true;
                return defaultValue;
            }
            return val;
        }
        static bool getBoolValue(string name, bool defaultValue)
        {
            // Text matches true/false case-insensitively and also accepts "1" and "0", so "True"
            // written by Save reads back as true. Any other text, such as "yes", or a null value
            // gives the default.
            if (_settings.ContainsKey(name))
            {
                if (_settings[name] is bool)
                    return (bool)_settings[name];
                else
                    if (_settings[name] == null)
                        return defaultValue;
                    else
                        if (_settings[name].ToString().ToLower() == "true" || _settings[name].ToString() == "1")
                        return true;
                    else
                        if (_settings[name].ToString().ToLower() == "false" || _settings[name].ToString() == "0")
                        return false;
                    else
                        return defaultValue;
            }
            else
            {
                _settings.Add(name, defaultValue);
                _changed = true;
                return defaultValue;
            }
        }
        static Color getColor(string name, Color defaultValue)
        {
            // Only these eight ARGB combinations are accepted; a stored color outside the list
            // yields the default even when it parses.
            string[] defaultColors = new string[] { "255, 169, 170, 173", "255, 31, 31, 31", "255, 192, 0, 0", "255, 255, 234, 1", "255, 132, 190, 8", "255, 0, 190, 0", "255, 0, 0, 170", "255, 140, 0, 170" };
            if (_settings.ContainsKey(name))
            {
                char[] charsToTrim = { ',', ' ' };
                byte a, r, g, b;
                try
                {
                    // Each component is found by its letter in text like "Color [A=255, R=31,
                    // G=31, B=31]". Skipping the letter and '=' and taking three characters gives
                    // "255" or "31,", and trimming commas and spaces leaves the number; a failed
                    // parse leaves the component 0.
                    byte.TryParse(_settings[name].ToString().Substring(_settings[name].ToString().IndexOf('A') + 2, 3).Trim(charsToTrim), out a);
                    byte.TryParse(_settings[name].ToString().Substring(_settings[name].ToString().IndexOf('R') + 2, 3).Trim(charsToTrim), out r);
                    byte.TryParse(_settings[name].ToString().Substring(_settings[name].ToString().IndexOf('G') + 2, 3).Trim(charsToTrim), out g);
                    // Blue runs to the end of the text, so its length is the rest minus the
                    // letter, '=' and closing bracket: for "B=31]" that is 5 − 3 = 2 characters,
                    // "31".
                    byte.TryParse(_settings[name].ToString().Substring(_settings[name].ToString().IndexOf('B') + 2, _settings[name].ToString().Substring(_settings[name].ToString().IndexOf('B')).Length - 3).Trim(charsToTrim), out b);
                }
                catch
                {
                    return defaultValue;
                }
                // The parts are joined into the same "a, r, g, b" form as the list entries for the
                // lookup.
                if (Array.IndexOf(defaultColors, a + ", " + r + ", " + g + ", " + b) != -1)
                    return Color.FromArgb(a, r, g, b);
                else
                    return defaultValue;
            }
            else
            {
                _settings.Add(name, defaultValue);
                _changed = true;
                return defaultValue;
            }
        }
        /// <summary>
        /// Returns the stored object unchanged, either file text or whatever type was set, and the
        /// string properties call ToString on it.
        /// </summary>
        static object getSetting(string name, object defaultValue)
        {
            if (_settings.ContainsKey(name))
                return _settings[name];
            else
            {
                _settings.Add(name, defaultValue);
                _changed = true;
                return defaultValue;
            }
        }
        /// <summary>
        /// The data is marked changed even when the new value equals the old one, so the next Save
        /// rewrites the file.
        /// </summary>
        static void setSetting(string name, object value)
        {
            if (_settings.ContainsKey(name))
                _settings[name] = value;
            else
                _settings.Add(name, value);

            _changed = true;
        }
        //AppSettings
        public static string Port { get { return getSetting("Port", "").ToString(); } set { setSetting("Port", value); } }
        /// <summary>
        /// A default is stored the first time its name is read, and is then written on the next
        /// Save.
        /// </summary>
        public static bool AutoDetect { get { return getBoolValue("AutoDetect", true); } set { setSetting("AutoDetect", value); } }
        public static int DrawTimeout { get { return getIntValue("DrawTimeout", 40); } set { setSetting("DrawTimeout", value); } }
        public static string LastFilePath { get { return getSetting("LastFilePath", "").ToString(); } set { setSetting("LastFilePath", value); } }
        public static bool QuickSave { get { return getBoolValue("QuickSave", false); } set { setSetting("QuickSave", value); } }
        //Color configuration
        public static string StylePreset { get { return getSetting("StylePreset", "Default").ToString(); } set { setSetting("StylePreset", value); } }
        /// <summary>
        /// Each color default is one of the combinations getColor accepts, so a saved default reads
        /// back unchanged.
        /// </summary>
        public static Color BackgroundColor { get { return getColor("BackgroundColor", Color.FromArgb(255, 31, 31, 31)); } set { setSetting("BackgroundColor", value); } }
        public static Color MaxHoldColor { get { return getColor("MaxHoldColor", Color.FromArgb(255, 0, 0, 170)); } set { setSetting("MaxHoldColor", value); } }
        public static Color MinHoldColor { get { return getColor("MinHoldColor", Color.FromArgb(255, 192, 0, 0)); } set { setSetting("MinHoldColor", value); } }
        public static Color TraceColor { get { return getColor("TraceColor", Color.FromArgb(255, 255, 234, 1)); } set { setSetting("TraceColor", value); } }
        public static Color MaskColor { get { return getColor("MaskColor", Color.FromArgb(255, 140, 0, 170)); } set { setSetting("MaskColor", value); } }
        //Advanced Display Options
        public static bool ShowSweepPosition { get { return getBoolValue("ShowSweepPosition", false); } set { setSetting("ShowSweepPosition", value); } }
        //BW Detector Setting
        public static int BwDetectorLevelDelta { get { return getIntValue("BwDetectorLevelDelta", 7); } set { setSetting("BwDetectorLevelDelta", value); } }
        //Import
        public static string LastImportDir { get { return getSetting("LastImportDir", "").ToString(); } set { setSetting("LastImportDir", value); } }
        //Save configuration
        public static string WorkingDirectory { get { return getSetting("WorkingDirectory", "").ToString(); } set { setSetting("WorkingDirectory", value); } }
        public static string ImageFileOptions { get { return getSetting("ImageFileOptions", "None").ToString(); } set { setSetting("ImageFileOptions", value); } }
        //Spectrum Compact server
        public static string SCServerAddress { get { return getSetting("SCServerAddress", "192.168.205.10").ToString(); } set { setSetting("SCServerAddress", value); } }
        public static string SCServerUsername { get { return getSetting("SCServerUsername", "admin").ToString(); } set { setSetting("SCServerUsername", value); } }
        public static string SCServerPassword { get { return getSetting("SCServerPassword", "admin").ToString(); } set { setSetting("SCServerPassword", value); } }
        //Remote Device connection
        public static int ActiveConnection { get { return getIntValue("ActiveConnection", 0); } set { setSetting("ActiveConnection", value); } }
        public static int TelnetPort { get { return getIntValue("TelnetPort", 23); } set { setSetting("TelnetPort", value); } }
        public static string RemoteServerType { get { return getSetting("RemoteServerType", "Olimex").ToString(); } set { setSetting("RemoteServerType", value); } }
    }
}
