/*
 * Manages reference-line masks, switching between imported scan files, GPS geotagging of those
 * imports, and turning the active import into the point arrays the display draws. Most of this
 * state lives on the control: _importedFiles with its _activeFile index, the parameters table,
 * _refLine, and the _gpsCache and _gpsTrack dictionaries. changeActiveFile, removeActiveImport and
 * calculateOverlay end in filterImportData, which reloads parameters when the active file changes,
 * rebuilds the traces for the current span, and then re-fits a visible reference line through
 * setMask. GPS methods update the in-memory cache and then rewrite the cache file, which
 * loadGPSCache reads back in the same tab-separated format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Globalization;

namespace SpectrumAnalyzerControl
{
    public partial class TelnoZa : INotifyPropertyChanged
    {
        #region Public Methods

        
        /// <summary>
        /// Loads or reuses the reference line and compiles it against the current span. A relative
        /// line is placed at CenterFrequency one level above the highest trace point. An absolute
        /// line keeps its MaskCenterFreq and is shifted down only if its MaskMaxLevel is above
        /// MaximumPower: with MaskMaxLevel 10 and MaximumPower 0 the offset is 0 - 10 = -10;
        /// otherwise the offset is 0.
        /// </summary>
        public void setMask(bool useTrace,bool loadNew)
        {
            // With useTrace set, no file is loaded and the current _refLine is used as is, even if
            // it is null.
            if (!useTrace)
            {
                if (loadNew || _refLine == null)
                {
                    // A null result ends the method before NotifyPropertyChanged, so a cancelled
                    // load changes nothing.
                    SCRefLine tmpRl = SCRefLine.LoadRefLine(this, null);
                    if (tmpRl != null)
                        _refLine = tmpRl;
                    else
                        return;                                 //user canceled reference line load
                }
            }

            // Can still be null here when useTrace is true and no line was ever loaded; then only
            // the notification is raised.
            if (_refLine != null)
            {
                _refLine.Visible = true;
                if (_refLine.IsRelative)
                {
                    // The -1000 start means an empty spectrumPoints array gives a level of -999.
                    int max = -1000;
                    foreach (Point p in spectrumPoints)
                        max = p.Y > max ? p.Y : max;

                    // Keeps the level passed below at or under MaximumPower: with MaximumPower 0
                    // and a peak of 5, max becomes -1 and the level is 0; a peak of -40 gives -39.
                    if (max >= MaximumPower)
                        max = (int)MaximumPower - 1;

                    _refLine.compile(StartFrequency, EndFrequency, (int)CenterFrequency, max + 1, FrequencyStep, CurrentDevice);
                }
                else
                    _refLine.compile(StartFrequency, EndFrequency, _refLine.MaskCenterFreq, _refLine.MaskMaxLevel > MaximumPower ? (int)MaximumPower - _refLine.MaskMaxLevel : 0, FrequencyStep, CurrentDevice);
            }

            // Raised whether or not a line exists, so listeners refresh in both cases.
            NotifyPropertyChanged("Mask");

        }

        /// <summary>
        /// Recalculates the active reference line mask if any and enables it display
        /// </summary>
        /// <param name="visible">display reference line flag</param>
        public void setMask(bool visible)
        {
            // Without a reference line, only the notification is raised.
            if (_refLine != null)
            {
                // The anchor (LocationOnSpectrum X as frequency, Y as level) must lie inside the
                // span, and its top (Y + MaskMaxLevel) must not pass MaximumPower. Otherwise the
                // line is recompiled from scratch by the two-flag overload, which does not reload
                // a file because _refLine is set.
                if (_refLine.LocationOnSpectrum.X < StartFrequency || _refLine.LocationOnSpectrum.X > EndFrequency || (_refLine.LocationOnSpectrum.Y + _refLine.MaskMaxLevel) > MaximumPower || _refLine.LocationOnSpectrum.Y < MinimumPower)
                {
                    setMask(false, false);
                }
                else if (_refLine.LocationOnSpectrum.X != CenterFrequency && _refLine.IsRelative)
                {
                    // A relative line that has drifted off centre is moved back to CenterFrequency
                    // and keeps its MaskLevel.
                    _refLine.compile(StartFrequency, EndFrequency, (int)CenterFrequency, _refLine.MaskLevel, FrequencyStep,CurrentDevice);
                }
                else
                    _refLine.compile(StartFrequency, EndFrequency, _refLine.LocationOnSpectrum.X, _refLine.LocationOnSpectrum.Y, FrequencyStep, CurrentDevice);
                // Applied after the compile, so it overrides the Visible = true set by
                // setMask(false, false) in the first branch.
                _refLine.Visible = visible;
            }
            NotifyPropertyChanged("Mask");
        }
        /// <summary>
        /// Moves the mask to a user-given centre and level after range checks. A rejected value
        /// only sets a temporary message and raises no notification.
        /// </summary>
        public void setMask(int centerFreq, int level)
        {
            if (centerFreq > EndFrequency || centerFreq < StartFrequency)
            {
                _temporaryMessage = new object[] { "Mask Center Out Of Range", 2000 };
                return;
            }
            // base0Level is the highest level that keeps the mask top at MaximumPower. With
            // MaximumPower 0, MinimumPower -120 and MaskMaxLevel 10, base0Level is -10 and levels
            // -130 to -10 are accepted.
            int base0Level = (int)(MaximumPower - RefLine.MaskMaxLevel);
            if (level > base0Level || level < base0Level - (MaximumPower - MinimumPower))
            {
                _temporaryMessage = new object[] { "Mask Level Out Of Range", 2000 };
                return;
            }

            // The range check uses RefLine, but the compile is guarded on _refLine; when _refLine
            // is null, only the notification follows.
            if (_refLine != null)
            {
                _refLine.compile(StartFrequency, EndFrequency, centerFreq, level, FrequencyStep, CurrentDevice);
            }

            NotifyPropertyChanged("Mask");
        }
        /// <summary>
        /// Change currently active file to next or previous if multipl files are imported
        /// </summary>
        /// <param name="changeBy">number of files to move by, negative values move backwards</param>
        public void changeActiveFile(int changeBy)
        {
            // Nothing to step through before any file is imported.
            if (_importedFiles == null)
                return;
            // With a single file, or none left, there is nothing to step to.
            if (_importedFiles.Count <= 1)
                return;
            // Wraps to the opposite end rather than taking a modulo. With 3 files, stepping +1
            // from index 2 gives 0, -1 from 0 gives 2, and +5 from 0 also gives 0.
            int newIndex = _activeFile + changeBy;

            if (newIndex < 0)
                newIndex = _importedFiles.Count - 1;
            else if (newIndex > (_importedFiles.Count - 1))
                newIndex = 0;

            // If newIndex equals _activeFile (changeBy 0), filterImportData only rebuilds the
            // points and does not reload the file's parameters.
            filterImportData(newIndex);
        } //changeActiveFile

        /// <summary>
        /// Removes the currently active files from the list of active importet files
        /// </summary>
        public void removeActiveImport()
        {
            // _activeFile must be a valid index into the list for RemoveAt.
            if (_importedFiles == null)
                return;
            if (_importedFiles.Count == 0)
                return;
            _importedFiles.RemoveAt(_activeFile);

            int oldIndex = _activeFile;  
            // Without this, the file that slides into the removed index would keep the removed
            // file's parameters, because filterImportData reloads them only on an index change. If
            // the list is now empty, _activeFile stays -1.
            _activeFile = -1;                                       //fool filterImportData this is a new active file
            // After removing the last entry, the selection moves to the new last entry; with no
            // entry left there is nothing to show.
            if (_importedFiles.Count > 0)
                filterImportData(oldIndex >= _importedFiles.Count ? _importedFiles.Count - 1 : oldIndex);
        }

        /// <summary>
        /// processes imported file for graph display by creating mask lines for each min max and overwrite mode where applicable
        /// </summary>
        /// <param name="type">type of overlay to be calculated</param>
        public void calculateOverlay(SCCCompilerType type)
        {
            // In imported mode with no list, nothing happens. Outside imported mode an empty
            // overlay is still built so _overlay is never left from an earlier import session by
            // this method.
            if (_importedMode && _importedFiles != null)
            {
                SCC_Compiler overlay = null;

                overlay = new SCC_Compiler(_importedFiles, type, (int)FrequencyStep);

                // The code reads Overlay[0] and the last element right after compile, so it relies
                // on the overlay holding at least one point.
                overlay.compile();

                // The message reports the new full width, last overlay frequency minus first, only
                // when the overlay reaches beyond the current min or max frequency.
                if (MinimalFrequency > overlay.Overlay[0].Freq || MaximumFrequency < (overlay.Overlay[overlay.Overlay.Count - 1].Freq))
                    _temporaryMessage = new object[] { "Max Span Changed To " + getFreqString(overlay.Overlay[overlay.Overlay.Count - 1].Freq - overlay.Overlay[0].Freq, true),2000 };
                // The allowed frequency range is widened to cover every import in the overlay.
                parameters[SAParam.MinFrequency] = overlay.Overlay[0].Freq;
                parameters[SAParam.MaxFrequency] = overlay.Overlay[overlay.Overlay.Count - 1].Freq;
                // Power limits are rebuilt from the base values of the last active file plus the
                // current RefOffset.
                parameters[SAParam.PowerMin] = _basePowerMin + RefOffset;
                parameters[SAParam.PowerMax] = _basePowerMax + RefOffset;
                parameters[SAParam.PointsCount] = overlay.Overlay.Count;
                // Must be set before filterImportData runs: with _overlay non-null that method
                // keeps this frequency range and RefOffset instead of taking them from the single
                // file.
                _overlay = overlay;
                // Called with the current index, so only the traces are rebuilt; file parameters
                // are not reloaded.
                filterImportData(_activeFile);                          //update points for active overlay and use overlays min and max as 0 and 100%
            }
            else if (!_importedMode)
            {
                // Outside imported mode, the overlay is built from an empty import list.
                SCC_Compiler overlay = new SCC_Compiler(new List<SCC_IMPORT>(), type, (int)FrequencyStep);
                overlay.compile();

                _overlay = overlay;
            }
        }

        /// <summary>
        /// Copies the coordinates of every import into the cache keyed by FullSccPath and then
        /// saves it.
        /// </summary>
        public void updateGPSCache()
        {
            foreach (SCC_IMPORT import in _importedFiles)
            {
                // Imports without a latitude or longitude are skipped, so any cache entry they
                // already have is left untouched.
                if (double.IsNaN(import.Latitude) || double.IsNaN(import.Longitude))
                    continue;

                if (_gpsCache.ContainsKey(import.FullSccPath))
                {
                    // Existing entries are changed in place inside the stored array rather than
                    // replaced.
                    _gpsCache[import.FullSccPath][0] = import.Latitude;
                    _gpsCache[import.FullSccPath][1] = import.Longitude;
                    _gpsCache[import.FullSccPath][2] = import.Altitude;
                }
                else
                {
                    _gpsCache.Add(import.FullSccPath, new double[] { import.Latitude, import.Longitude, import.Altitude });
                }
            }


            dumpGpsCache();
        }

        /// <summary>
        /// Sets the coordinates of one import by list index and mirrors them into the cache file.
        /// Passing NaN for latitude or longitude clears the geotag, because the entry written below
        /// is then removed.
        /// </summary>
        public void geotagImport(int id, double lat, double lng, double alt)
        {
            if (id < _importedFiles.Count)
            {
                SCC_IMPORT import = _importedFiles[id];

                // Asks for confirmation only when both the existing and the new position are real
                // numbers; answering No leaves the import and cache unchanged.
                if (!double.IsNaN(import.Latitude) && !double.IsNaN(import.Longitude) && !double.IsNaN(lat) && !double.IsNaN(lng))
                {
                    if (MessageBox.Show(import.FileName + " already has GPS coordinates tagged. Do you want to update existing GPS coordinates.", "Geotag Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        return;
                }
                import.Latitude = lat;
                import.Longitude = lng;
                import.Altitude = alt;
                // A new array replaces any cached one, so earlier references to the old array do
                // not see the change.
                if (_gpsCache.ContainsKey(import.FullSccPath))
                    _gpsCache[import.FullSccPath] = new double[] { import.Latitude, import.Longitude, import.Altitude };
                else
                    _gpsCache.Add(import.FullSccPath, new double[] { import.Latitude, import.Longitude, import.Altitude });

                if (double.IsNaN(lat) || double.IsNaN(lng))
                    _gpsCache.Remove(import.FullSccPath);

                dumpGpsCache();
            }
        }

        /// <summary>
        /// Tags imports first from the cache by path and then from the GPS track by time. A track
        /// point matches when its time plus offset is within GPS_TAG_TIME_MARGIN minutes of the
        /// import's SccTime. For example, track 10:00 with offset +1 h is 11:00, so an import at
        /// 11:03 is 3 minutes away.
        /// </summary>
        public void geotagImports(TimeSpan offset)
        {
            // With no track and no cache there is nothing to apply, and the cache file is not
            // rewritten.
            if (_gpsTrack.Keys.Count == 0 && _gpsCache.Keys.Count == 0)
                return;


            if (_importedFiles == null)
                return;

            if (_importedFiles.Count == 0)
                return;

            // Cache values overwrite whatever coordinates the imports currently hold.
            if (_gpsCache.Keys.Count > 0)
            {
                foreach (SCC_IMPORT import in _importedFiles)
                {
                    if (_gpsCache.ContainsKey(import.FullSccPath))
                    {
                        import.Latitude = _gpsCache[import.FullSccPath][0];
                        import.Longitude = _gpsCache[import.FullSccPath][1];
                        import.Altitude = _gpsCache[import.FullSccPath][2];
                    }
                }
            }
            if (_gpsTrack.Keys.Count > 0)
            {
                foreach (SCC_IMPORT import in _importedFiles)
                {
                    // Track keys are scanned in dictionary enumeration order, and every branch
                    // below ends with break, so at most one track point is applied to each import.
                    foreach (DateTime trackTime in _gpsTrack.Keys)
                    {
                        if (Math.Abs((import.SccTime - trackTime.Add(offset)).TotalMinutes) < GPS_TAG_TIME_MARGIN)
                        {
                            // For an already tagged import, identical coordinates end the search.
                            // A DontUpdateGeotag flag keeps the old tag without asking. Answering
                            // Yes sets that flag, so later calls do not ask again for this file.
                            // Answering No falls through and overwrites.
                            if (!double.IsNaN(import.Latitude))
                            {
                                if (import.Latitude == _gpsTrack[trackTime][0] && import.Longitude == _gpsTrack[trackTime][1])
                                {
                                    break;
                                }
                                if (import.DontUpdateGeotag)
                                    break;
                                if (MessageBox.Show("New GPS track data contains location that could be used for : " + import.FullSccPath + ", but this file already has GPS data attached. Do you want to keep existing GPS information ?", "SCC Already Contains GPS Data", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                {
                                    import.DontUpdateGeotag = true;
                                    break;
                                }
                            }
                            import.Latitude = _gpsTrack[trackTime][0]; ;
                            import.Longitude = _gpsTrack[trackTime][1]; ;
                            import.Altitude = _gpsTrack[trackTime][2]; ;

                            if (_gpsCache.ContainsKey(import.FullSccPath))
                            {
                                _gpsCache[import.FullSccPath] = new double[] { import.Latitude, import.Longitude, import.Altitude };
                                break;
                            }
                            else
                                _gpsCache.Add(import.FullSccPath, new double[] { import.Latitude, import.Longitude, import.Altitude });
                            break;
                        }
                    }
                }
            }
            // The cache file is rewritten even when nothing was changed.
            dumpGpsCache();
        }
        /// <summary>
        /// Serializes the whole cache as one CRLF-terminated line per entry: path, latitude,
        /// longitude and altitude separated by tabs. Invariant culture fixes the decimal separator
        /// so loadGPSCache can parse the file under any locale.
        /// </summary>
        private void dumpGpsCache()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (String key in _gpsCache.Keys)
            {
                stringBuilder.Append(key + "\t" + _gpsCache[key][0].ToString(CultureInfo.InvariantCulture) + "\t" + _gpsCache[key][1].ToString(CultureInfo.InvariantCulture) + "\t" + _gpsCache[key][2].ToString(CultureInfo.InvariantCulture) + "\r\n");

            }
            // A failed write is reported in a message box and not rethrown, so callers continue
            // with the in-memory cache intact.
            try
            {
                if (!Directory.Exists(SAMainWnd.CACHE_DIR))
                    Directory.CreateDirectory(SAMainWnd.CACHE_DIR);
                File.WriteAllText(SAMainWnd.CACHE_DIR + "\\" + SAMainWnd.GPS_CACHE_FILE, stringBuilder.ToString());
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to save gps cache. Error : " + e.Message.ToString(), "File Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fills _gpsCache from the cache file written by dumpGpsCache.
        /// </summary>
        private void loadGPSCache()
        {
            try
            {
                if (File.Exists(SAMainWnd.CACHE_DIR + "\\" + SAMainWnd.GPS_CACHE_FILE))
                {
                    string text = File.ReadAllText(SAMainWnd.CACHE_DIR + "\\" + SAMainWnd.GPS_CACHE_FILE);
                    if (text.Length > 0)
                    {
                        // Splitting on both CR and LF with RemoveEmptyEntries turns each CRLF into
                        // one record boundary without blank records.
                        String[] records = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (String record in records)
                        {
                            try
                            {
                                // RemoveEmptyEntries collapses empty fields, so a record with a
                                // blank field shifts the later values left.
                                String[] fields = record.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                                // Records with fewer than four fields are skipped without a log
                                // entry.
                                if (fields.Length > 3)
                                {
                                    // First occurrence wins: duplicate paths in the file, or paths
                                    // already in memory, are not overwritten.
                                    if (_gpsCache.ContainsKey(fields[0]) == false)
                                        _gpsCache.Add(fields[0], new double[] { Convert.ToDouble(fields[1], CultureInfo.InvariantCulture), Convert.ToDouble(fields[2], CultureInfo.InvariantCulture), Convert.ToDouble(fields[3], CultureInfo.InvariantCulture) });
                                }

                            }
                            catch (Exception e)
                            {
                                // A bad number only drops its own record; the remaining records
                                // are still read.
                                log("GPS cahce parsing error : " + record + " Error : " + e.Message.ToString());
                            }
                        }

                    }
                }
            }
            catch
            {
                /* do nothing, we dont have cache */
            }

            // Logged even when the file was missing or unreadable, in which case the count
            // reflects only what was already in memory.
            log("GPS Cache imported. " + _gpsCache.Keys.Count + " records in cache.");
        }


        /// <summary>
        /// Rebuilds spectrumPoints and the min/max hold arrays for the given import over the
        /// current StartFrequency to EndFrequency span. Points sit on a FrequencyStep grid anchored
        /// at the file's first point, and positions without data sit at the floor level
        /// _basePowerMin + RefOffset. When the index differs from _activeFile, the file's
        /// acquisition settings, hold mode and embedded reference line are loaded first.
        /// </summary>
        void filterImportData(int fileIndex)
        {
            // Cleared up front so trace types that do not use a hold array end with it empty.
            maxHoldSpectrumPoints = new Point[0];
            minHoldSpectrumPoints = new Point[0];

            // When the same index is passed again, for example after a span change, parameters are
            // kept and only the points are rebuilt.
            if (fileIndex != _activeFile)
            {
                log("Active file changed to " + _importedFiles[fileIndex].FileName + " [" + fileIndex + "]");
                _deviceOvld = false;
                _activeFile = fileIndex;

                _importedTime = _importedFiles[_activeFile].SccTime;
                parameters[SAParam.SampleCount] = _importedFiles[_activeFile].MaxDrawNumber;
                parameters[SAParam.Family] = _importedFiles[_activeFile].Family;
                parameters[SAParam.PowerMin] = (float)_importedFiles[_activeFile].MinL; //relative to 0 dBm not current device/import
                parameters[SAParam.PowerMax] = (float)_importedFiles[_activeFile].MaxL;
                _basePowerMin = _importedFiles[_activeFile].MinL;
                _basePowerMax = _importedFiles[_activeFile].MaxL;
                // Families not listed below keep the previous FrequencyStep, MinSpan and detector
                // settings.
                if (_importedFiles[fileIndex].Family == SpectrumFamily.Sub3)
                {
                    parameters[SAParam.FrequencyStep] = _importedFiles[fileIndex].FreqStep;
                    parameters[SAParam.RBW] = _importedFiles[fileIndex].RBW;
                    parameters[SAParam.VBW] = _importedFiles[fileIndex].VBW;
                    // MinSpan is 100 times RBW; with RBW 3000, MinSpan is 300000.
                    parameters[SAParam.MinSpan] = ((int)parameters[SAParam.RBW]) * 100f;
                    parameters[SAParam.Attenuation] = _importedFiles[fileIndex].Attenuation;
                    parameters[SAParam.Gain] = _importedFiles[fileIndex].Gain;
                    parameters[SAParam.LNA] = _importedFiles[fileIndex].LNa;
                    parameters[SAParam.DetMode] = _importedFiles[fileIndex].Det;
                }
                else if (_importedFiles[fileIndex].Family == SpectrumFamily.V2)
                {
                    parameters[SAParam.FrequencyStep] = _importedFiles[fileIndex].FreqStep;
                    parameters[SAParam.RBW] = _importedFiles[fileIndex].RBW;
                    parameters[SAParam.VBW] = _importedFiles[fileIndex].VBW;
                    parameters[SAParam.Attenuation] = _importedFiles[fileIndex].Attenuation;
                    parameters[SAParam.Gain] = _importedFiles[fileIndex].Gain;
                    parameters[SAParam.LNA] = _importedFiles[fileIndex].LNa;


                    if (CurrentDevice == SC_Device.SC_2_8_V2 || CurrentDevice == SC_Device.SC_6_20_V2)
                    {
                        // MinFrequency and MaxFrequency here still hold the values from before
                        // this call, since they are set from the file only further down. With RBW
                        // 1000, a range inside 24000000 to 43000000 gives MinSpan 100000;
                        // otherwise 50000.
                        parameters[SAParam.MinSpan] = ((int)parameters[SAParam.RBW]) * ((Convert.ToInt32(parameters[SAParam.MinFrequency]) >= 24000000 && Convert.ToInt32(parameters[SAParam.MaxFrequency]) <= 43000000) ? 100f : 50f);
                    }
                    else
                    {
                        parameters[SAParam.MinSpan] = ((int)parameters[SAParam.RBW]) * 100f;
                    }
                    parameters[SAParam.DetMode] = _importedFiles[fileIndex].Det;
                }
                else if (_importedFiles[fileIndex].Family == SpectrumFamily.Eband)
                {
                    parameters[SAParam.FrequencyStep] = (float)2500;
                    parameters[SAParam.MinSpan] = (float)1000 * 1000;
                    parameters[SAParam.DetMode] = _importedFiles[fileIndex].Det;
                }
                else if (_importedFiles[fileIndex].Family == SpectrumFamily._433 || _importedFiles[fileIndex].Family == SpectrumFamily.V1)
                {
                    parameters[SAParam.FrequencyStep] = (float)500;
                    parameters[SAParam.MinSpan] = (float)100 * 1000;
                }
                // With an overlay active, the span, min/max frequency and RefOffset set by
                // calculateOverlay are kept instead of following this file.
                if (_overlay == null)
                {

                    parameters[SAParam.StartFrequency] = (float)_importedFiles[_activeFile].Points[0].X;
                    parameters[SAParam.EndFrequency] = (float)_importedFiles[_activeFile].Points[_importedFiles[_activeFile].Points.Length - 1].X;
                    parameters[SAParam.MinFrequency] = parameters[SAParam.StartFrequency];
                    parameters[SAParam.MaxFrequency] = parameters[SAParam.EndFrequency];
                    RefOffset = _importedFiles[_activeFile].Offset;
                }

                // Overwrite files are shown with min/max hold from their stored hold arrays, and
                // any reference line is hidden.
                if (_importedFiles[_activeFile].TraceType == SCCImportTrace.Overwrite)
                {
                    parameters[SAParam.ValueHold] = ValueHoldMode.MinMaxHold;
                    _holdSampleCounter = _importedFiles[_activeFile].DrawNumber;
                    if (_refLine != null)
                        _refLine.Visible = false;
                }
                else
                {
                    if (_importedFiles[_activeFile].TraceType == SCCImportTrace.MaxHold)
                    {
                        parameters[SAParam.ValueHold] = ValueHoldMode.MaxHold;
                        _holdSampleCounter = _importedFiles[_activeFile].DrawNumber;
                    }
                    else if (_importedFiles[_activeFile].TraceType == SCCImportTrace.MinHold)
                    {
                        parameters[SAParam.ValueHold] = ValueHoldMode.MinHold;
                    }
                    else if (_importedFiles[_activeFile].TraceType == SCCImportTrace.MinMaxHold)
                    {
                        parameters[SAParam.ValueHold] = ValueHoldMode.MinMaxHold;
                        _holdSampleCounter = _importedFiles[_activeFile].DrawNumber;
                    }
                    else
                    {
                        parameters[SAParam.ValueHold] = ValueHoldMode.None;
                    }

                    // A line embedded in the file replaces the current one unless the current line
                    // has OverrideEmbedded set; files without one keep the current line.
                    if (_importedFiles[_activeFile].RefLine != null)
                    {
                        bool useEmbedded = true;
                        if (_refLine != null && _refLine.OverrideEmbedded)
                            useEmbedded = false;
                        if (useEmbedded)
                        {
                            _refLine = _importedFiles[_activeFile].RefLine;
                            log("Show embedded reference line " + _refLine.Name);
                            _refLine.Embedded = true;
                            _refLine.Visible = true;


                            // The mask is clipped to the span and centred between the clipped ends
                            // at level 0. A mask over 100 to 300 with span 150 to 250 compiles
                            // over 150 to 250, centred at 200.
                            float minFreq = _refLine.MaskMinFreq;
                            float maxFreq = _refLine.MaskMaxFreq;
                            if (minFreq < StartFrequency)
                                minFreq = StartFrequency;
                            if (maxFreq > EndFrequency)
                                maxFreq = EndFrequency;

                            _refLine.compile(minFreq, maxFreq, (int)((maxFreq + minFreq) / 2), 0, FrequencyStep, CurrentDevice);
                        }
                    }
                    else if (_refLine != null)
                    {
                        _refLine.Embedded = false;
                        log("Keeping reference line " + _refLine.Name);
                    }
                }
                _SAError = "";
                _temporaryMessage = new object[] { FormatTmpMsg("{0}", _importedFiles[_activeFile].FileName), 1000 };
            }

            List<Point> list = new List<Point>();
            List<Point> listMax = new List<Point>();
            List<Point> listMin = new List<Point>();
            bool overwrite = _importedFiles[_activeFile].TraceType == SCCImportTrace.Overwrite;
            SCCImportTrace type = _importedFiles[_activeFile].TraceType;
            int start = (int)StartFrequency;
            int end = (int)EndFrequency;
            // dataStart is the first grid point at or above StartFrequency and dataEnd the last at
            // or below EndFrequency. With the first file point at 1000, step 500, start 2200 and
            // end 4800: ceil(2.4) = 3 gives 2500, and floor(7.6) = 7 gives 4500.
            int dataStart = _importedFiles[_activeFile].Points[0].X + (int)Math.Ceiling((float)((StartFrequency - _importedFiles[_activeFile].Points[0].X) / FrequencyStep)) * (int)FrequencyStep;
            int dataEnd = _importedFiles[_activeFile].Points[0].X + (int)Math.Floor((float)((EndFrequency - _importedFiles[_activeFile].Points[0].X) / FrequencyStep)) * (int)FrequencyStep;


            // An off-grid start gets an extra leading point at StartFrequency, and the grid then
            // continues from dataStart.
            if (start != dataStart)
            {
                list.Add(new Point(start, (int)_basePowerMin + RefOffset));

                // Which hold lists get the leading point follows the ValueHold parameter, not the
                // file's trace type.
                if ((ValueHoldMode)parameters[SAParam.ValueHold] == ValueHoldMode.None)
                    listMax.Add(new Point(start, (int)_basePowerMin + RefOffset));
                else if (((ValueHoldMode)parameters[SAParam.ValueHold])== ValueHoldMode.MinMaxHold)
                {
                    listMax.Add(new Point(start, (int)_basePowerMin + RefOffset));
                    listMin.Add(new Point(start, (int)_basePowerMin + RefOffset));
                }
                else if (overwrite)
                {
                    listMax.Add(new Point(start, (int)_basePowerMin + RefOffset));
                    listMin.Add(new Point(start, (int)_basePowerMin + RefOffset));
                }
                start = dataStart;
            }

            int i = 0;
            // First pass: lays down floor-level placeholders on the grid; the file values are
            // written over them afterwards.
            while (true)
            {
                list.Add(new Point(start, (int)_basePowerMin + RefOffset));
                if (type == SCCImportTrace.MaxHold)
                    listMax.Add(new Point(start, (int)_basePowerMin + RefOffset));
                else if (type == SCCImportTrace.MinHold)
                    listMin.Add(new Point(start, (int)_basePowerMin + RefOffset));
                else if (type == SCCImportTrace.MinMaxHold)
                {
                    listMax.Add(new Point(start, (int)_basePowerMin + RefOffset));
                    listMin.Add(new Point(start, (int)_basePowerMin + RefOffset));
                }
                else if (overwrite)
                {
                    listMax.Add(new Point(start, (int)_basePowerMin + RefOffset));
                    listMin.Add(new Point(start, (int)_basePowerMin + RefOffset));
                }
                start += (int)FrequencyStep;

                i++;
                // Snaps the last point onto EndFrequency. With end 4800 and step 500, a start of
                // 4500 is 300 away and becomes 4800, so that point is drawn at the span end.
                if (Math.Abs((int)EndFrequency - start) < FrequencyStep)
                    start = (int)EndFrequency;
                if (start > (int)EndFrequency)
                {
                    break;
                }
                else if (_importedFiles[_activeFile].Family == SpectrumFamily.V2 || _importedFiles[_activeFile].Family == SpectrumFamily.Sub3)
                {
                    if (i > _importedFiles[_activeFile].Points.Length - 1)
                    {
                        list[i - 1] = new Point((int)EndFrequency, (int)_basePowerMin + RefOffset);
                        break;
                    }
                }
            }



            // Second pass: each file point inside the span overwrites the placeholder with the
            // same X. The search resumes at the last match, so both sequences are expected in
            // ascending frequency, and file points off the grid are not drawn.
            i = 0;

            for (int j = 0; j < _importedFiles[_activeFile].Points.Length; j++)
            {
                if (_importedFiles[_activeFile].Points[j].X >= StartFrequency && _importedFiles[_activeFile].Points[j].X <= EndFrequency)
                {

                    for (int k = i; k < list.Count; k++)
                    {
                        if (_importedFiles[_activeFile].Points[j].X == list[k].X)
                        {
                            if (Family == SpectrumFamily.V2.ToString() || Family!= SpectrumFamily.V2.ToString())
                            {
                                // File levels are stored without the reference offset, so
                                // RefOffset is added when they are drawn.
                                list[k] = new Point(_importedFiles[_activeFile].Points[j].X, _importedFiles[_activeFile].Points[j].Y + RefOffset);
                                // On the first match with an off-grid start, the leading point
                                // copies this level so the trace does not start at the floor.
                                if ((int)StartFrequency != dataStart && i == 0)
                                    list[k - 1] = new Point(list[0].X, _importedFiles[_activeFile].Points[j].Y + RefOffset);
                            }

                            // MaxHoldPoints and MinHoldPoints are read with the same index j as
                            // Points, so they must run parallel to it.
                            if (type == SCCImportTrace.MinMaxHold)
                            {
                                listMax[k] = new Point(_importedFiles[_activeFile].Points[j].X, _importedFiles[_activeFile].MaxHoldPoints[j].Y + RefOffset);
                                listMin[k] = new Point(_importedFiles[_activeFile].Points[j].X, _importedFiles[_activeFile].MinHoldPoints[j].Y + RefOffset);
                                if ((int)StartFrequency != dataStart && i == 0)
                                {
                                    listMax[k - 1] = new Point(listMax[0].X, _importedFiles[_activeFile].MaxHoldPoints[j].Y + RefOffset);
                                    listMin[k - 1] = new Point(listMin[0].X, _importedFiles[_activeFile].MinHoldPoints[j].Y + RefOffset);
                                }
                            }
                            // On any exception while filling the hold lists, the span is reset to
                            // the file's full range and the method runs again for the same index,
                            // so parameters are not reloaded.
                            if (overwrite)
                            {
                                if (_overlay == null)
                                {
                                    try
                                    {

                                        listMax[k] = new Point(_importedFiles[_activeFile].Points[j].X, _importedFiles[_activeFile].MaxHoldPoints[j].Y + RefOffset);
                                        listMin[k] = new Point(_importedFiles[_activeFile].Points[j].X, _importedFiles[_activeFile].MinHoldPoints[j].Y + RefOffset);
                                        if ((int)StartFrequency != dataStart && i == 0)
                                        {
                                            listMax[k - 1] = new Point(listMax[0].X, _importedFiles[_activeFile].MaxHoldPoints[j].Y + RefOffset);
                                            listMin[k - 1] = new Point(listMin[0].X, _importedFiles[_activeFile].MinHoldPoints[j].Y + RefOffset);
                                        }
                                    }
                                    catch
                                    {
                                        parameters[SAParam.StartFrequency] = (float)_importedFiles[_activeFile].Points[0].X;
                                        parameters[SAParam.EndFrequency] = (float)_importedFiles[_activeFile].Points[_importedFiles[_activeFile].Points.Length - 1].X;
                                        filterImportData(fileIndex);
                                        return;
                                    }
                                }
                            }
                            // Next file point starts its search from this match.
                            i = k;
                            break;
                        }
                    }
                }
            }
            i = 0;
            // MaxHold files are matched on the X values of their own MaxHoldPoints array; errors
            // on individual points are ignored.
            if (type == SCCImportTrace.MaxHold)
            {
                for (int a = 0; a < _importedFiles[_activeFile].MaxHoldPoints.Length; a++)
                {
                    if (_importedFiles[_activeFile].MaxHoldPoints[a].X >= StartFrequency && _importedFiles[_activeFile].MaxHoldPoints[a].X <= EndFrequency)
                    {

                        for (int k = i; k < listMax.Count; k++)
                        {
                            if (_importedFiles[_activeFile].MaxHoldPoints[a].X == listMax[k].X)
                            {
                                {
                                    try
                                    {
                                        listMax[k] = new Point(_importedFiles[_activeFile].MaxHoldPoints[a].X, _importedFiles[_activeFile].MaxHoldPoints[a].Y + RefOffset);
                                        if ((int)StartFrequency != dataStart && i == 0)
                                        {
                                            listMax[k - 1] = new Point(listMax[0].X, _importedFiles[_activeFile].MaxHoldPoints[a].Y + RefOffset);
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }

                                }
                                i = k;
                                break;
                            }
                        }
                    }
                }
            }

            // When EndFrequency is off-grid, each list's last point is moved to EndFrequency with
            // the level of the point before it, so every list needs at least two points here.
            if (end != dataEnd)
            {
                list[list.Count - 1] = new Point(end, list[list.Count - 2].Y); //floating point/rounding base conversion loss protection (full span)

                if (type == SCCImportTrace.MaxHold)
                    listMax[listMax.Count - 1] = new Point(end, listMax[listMax.Count - 2].Y);
                else if (type == SCCImportTrace.MinMaxHold || overwrite)
                {

                    listMax[listMax.Count - 1] = new Point(end, listMax[listMax.Count - 2].Y);
                    listMin[listMin.Count - 1] = new Point(end, listMin[listMin.Count - 2].Y);
                }

            }

            spectrumPoints = list.ToArray();

            // Only the hold arrays that the trace type uses are published; the others stay empty
            // from the start of the method.
            if (overwrite || _importedFiles[_activeFile].TraceType == SCCImportTrace.MinMaxHold)
            {
                minHoldSpectrumPoints = listMin.ToArray();
                maxHoldSpectrumPoints = listMax.ToArray();

            }
            else if (_importedFiles[_activeFile].TraceType == SCCImportTrace.MaxHold)
            {
                maxHoldSpectrumPoints = listMax.ToArray();
            }
            else if (_importedFiles[_activeFile].TraceType == SCCImportTrace.MinHold)
            {
                minHoldSpectrumPoints = listMin.ToArray();
            }

            _position = 0;
            parameters[SAParam.PointsCount] = (float)spectrumPoints.Length;

            // A visible line is re-fitted to the new span. An embedded line with a set anchor is
            // recompiled at that anchor; other lines go through setMask(true), which also checks
            // that the anchor still fits.
            if (_refLine != null && _refLine.Visible)
            {
                if (_refLine.Embedded)
                {
                    if (_refLine.LocationOnSpectrum.X != 0)
                        _refLine.compile(StartFrequency, EndFrequency, _refLine.LocationOnSpectrum.X, _refLine.LocationOnSpectrum.Y, FrequencyStep, CurrentDevice);
                    else
                        setMask(true);
                }
                else
                    setMask(true);
            }
            NotifyPropertyChanged(SAParam.PointsCount.ToString());
            NotifyPropertyChanged("Imported File");
        } //filterImportData
        #endregion //public methods


        /// <summary>
        /// Starts a background screen capture if the device is detected and no capture is already running.
        /// </summary>
        public void printScreen()
        {
            // Capture is refused with a temporary message while no device is detected.
            if (!_detected)
            {
                TemporaryMessage = new object[] { AppRes.DeviceName.ToUpper() + " NOT DETECTED", 3000 };
                return;
            }


            // Only one capture thread runs at a time; a call while it is alive is ignored.
            if (_screenCapThread != null)
            {
                if (_screenCapThread.IsAlive)
                    return;
            }
            _screenCapThread = new Thread(new ThreadStart(procPrintScreen));
            // As a background thread it does not keep the process running on exit.
            _screenCapThread.IsBackground = true;
            _screenCapThread.Start();
        }
    }
}
