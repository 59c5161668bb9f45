/*
 * Drives a spectrum analyser over either a serial port or a server link, sending text commands and
 * parsing the text replies. detect stops any running sweep, queries the version and frequency
 * range, picks a device family from those answers, reads inventory and the device clock through
 * getInventory and setTime, then calls reset. sweepManager loops forever: it batches pending
 * parameter changes into startSweep and restarts or re-arms continuous sweeps once SweepIsDone
 * reports completion. UpdateCache stacks each finished trace for averaging and overlays. Every
 * exchange goes through sendCmd and readFromDevice, which choose the server or the port from
 * UseServer; replies are awaited either with server.readUntil on the prompt or with a fixed sleep
 * before draining the port. The parameters table, ChangedParams, NL, _detected and the sweep
 * position fields are shared by these methods, and NL and the family that detect sets decide the
 * command syntax used later.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using System.Collections;

namespace SpectrumAnalyzerControl
{
    public partial class TelnoZa : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns false when the version or frequency reply lacks its expected markers or a send
        /// fails, and true once identification has run to the end. The setup steps after the
        /// frequency parse catch their own exceptions, so a failing inventory, clock or reset step
        /// does not abort detection. restartSweep is only passed on to reset.
        /// </summary>
        bool detect(bool restartSweep)
        {
            // Nothing in this method sets _detected back to true, so it stays false on every exit
            // path of this method.
            _detected = false;
            _executingCmd = false;
            // The sweep is stopped and leftover input drained before the first query, so streamed
            // sweep data does not mix into the version reply.
            stopSweep();
            Thread.Sleep(100);
            // Whatever is still buffered is read and printed, leaving the receive side empty for
            // the ver reply.
            Console.WriteLine(readFromDevice());
            if (UseServer)
            {
                // The server gathers replies in answerString, so it is emptied before each query
                // to keep older text out of the parsed answer.
                server.answerString = "";
            }
            // The version query uses a literal double CRLF, since NL is only assigned further down
            // from this reply.
            if (sendCmd("ver\r\n\r\n"))
            {
                string ret = "";
                if (UseServer)
                {
                    // Waits up to 5000 ms for the server prompt; if it never arrives, ret stays
                    // empty and the marker check below fails the detection.
                    if (server.readUntil(server.Prompt, 5000, 250))
                    {
                        ret = server.answerString;
                    }
                }
                else
                {
                    // The serial reply is collected after a fixed 100 ms pause; anything arriving
                    // later is left in the port for the next read.
                    Thread.Sleep(100);
                    ret = _port.ReadExisting();
                }
                this.log("VER read : " + ret);
                string ret_tolower = ret.ToLower();
                // Replies of ten characters or fewer skip the firmware parse and leave NL
                // unchanged.
                if (ret_tolower.Length > 10)
                {
                    // Takes the third-to-last space-separated token and cuts it at its last dot
                    // before parsing, e.g. a token '4.2.1' becomes '4.2' and parses to 4.2. Fewer
                    // than three tokens, or a token with no dot, throws and is swallowed by the
                    // empty catch.
                    string[] ls = ret_tolower.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    try
                    {
                        double version = Convert.ToDouble(ls[ls.Length - 3].Substring(0, ls[ls.Length - 3].LastIndexOf(".")), CultureInfo.InvariantCulture);
                        // The parsed version only feeds a log line; it is not stored.
                        if (version >= 4)
                        {
                            this.log("Firmware version (for realtime mode) detected " + version);
                        }
                    }
                    catch { }
                    // Every reply longer than ten characters switches the terminator used by all
                    // later commands to a double CRLF.
                    NL = "\r\n\r\n";
                }
                // A reply containing none of the three version marker strings fails detection, and
                // the error names the server or port that was probed.
                if (!(ret.ToLower().Contains(_saVerString)
                    || ret.ToLower().Contains(_saVerStringCore)
                    || ret.ToLower().Contains(_saVerStringOem)))
                {
                    _SAError = "Device not found on : " + (UseServer ? server.ToString() : _port.PortName);
                    return false;
                }
                // Scans the lowercase reply line by line and stops at the first non-blank line
                // that carries any marker, whether or not enough tokens were found on it.
                foreach (string retLine in ret.ToLower().Split(new char[] { '\r', '\n' }))
                {
                    if (retLine.Trim().Length > 0)
                    {
                        // A marker line without the word hardware yields the version as its
                        // second-to-last token followed by the last one in parentheses, e.g.
                        // tokens 'x y z 2.31 b7' give '2.31 (b7)'.
                        if ((retLine.Contains(_saVerString) || retLine.Contains(_saVerStringCore) || retLine.Contains(_saVerStringOem)) && !retLine.Contains("hardware"))
                        {
                            string[] spl = retLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // Lines with four tokens or fewer end the scan without setting the
                            // version.
                            if (spl.Length <= 4) { break; }
                            parameters[SAParam.Version] = spl[spl.Length - 2] + " (" + spl[spl.Length - 1] + ")";
                            break;
                        }
                        if (retLine.Contains(_saVerString) || retLine.Contains(_saVerStringCore) || retLine.Contains(_saVerStringOem))
                        {
                            // Reached only for a marker line that also contains hardware. The
                            // fourth token loses its last character and is split on dots, and the
                            // second piece becomes DeviceC, e.g. '1.12,' becomes '1.12' and
                            // DeviceC 12. A fourth token without a dot throws here, and that
                            // exception is not caught inside detect.
                            string[] ls = retLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            if (ls.Length <= 4) { break; }
                            DeviceC = Convert.ToInt32((ls[3].ToString().Remove(ls[3].Length - 1)).Split(new Char[] { '.' })[1]);
                            if (DeviceC == 10) { DeviceC = 11; }
                            // Here the version comes from the third-to-last token with trailing
                            // commas removed plus the second-to-last token in parentheses.
                            parameters[SAParam.Version] = ls[ls.Length - 3].TrimEnd(new char[] { ',' }) + " (" + ls[ls.Length - 2] + ")";
                            break;
                        }
                    }
                }
                // isV2ver is true exactly when the stored version string starts with the character
                // 5, e.g. '5.1 (b7)'; when no marker line set the version, the value already held
                // in the parameters table is tested instead.
                isV2ver = parameters[SAParam.Version].ToString().IndexOf("5") != 0 ? false : true;
            }
            else
            {
                return false;
            }
            if (!UseServer)
            {
                // Queues a status message together with the value 2000; the server variant puts
                // the server description on its own line.
                _temporaryMessage = new object[] { "Device Found ON : " + _port.PortName, 2000 };
            }
            else
            {
                _temporaryMessage = new object[] { "Device Found ON\r\n" + server.ToString(), 2000 };
            }
            // A successful identification clears any error text left from earlier attempts.
            _SAError = "";
            if (UseServer)
            {
                server.answerString = "";
            }
            // From here on, queries end with NL, which the version step may have switched to a
            // double CRLF.
            if (sendCmd("freq" + NL))
            {
                string ret = "";
                if (UseServer)
                {
                    if (server.readUntil(server.Prompt, 5000, 500))
                    {
                        ret = server.answerString;
                    }
                }
                else
                {
                    Thread.Sleep(100);
                    // On the serial path the reply is read after a 100 ms pause through
                    // readFromDevice.
                    ret = readFromDevice();
                }
                this.log("Freq read : " + ret);
                // The frequency reply must mention min somewhere, in any letter case, or detection
                // fails with the same not-found error.
                if (!ret.ToLower().Contains("min"))
                {

                    _SAError = "Device not found on : " + (UseServer ? server.ToString() : _port.PortName);
                    return false;
                }
                foreach (string retLine in ret.Split(new char[] { '\r', '\n' }))
                {
                    // Only lines longer than three characters after trimming are parsed; a failing
                    // line is logged and the next one is tried.
                    if (retLine.Trim().Length > 3)
                    {
                        try
                        {

                            // A line containing min is never read as max, even when it contains
                            // both words.
                            if (retLine.ToLower().Contains("min"))
                            {
                                // The value is the second-to-last space-separated token read as an
                                // integer. With khz on the line it is stored as is, otherwise it
                                // is multiplied by 1000, so a line ending '2400 mhz' stores
                                // 2400000. A fractional token such as '2400.5' makes
                                // Convert.ToInt32 throw and is only logged.
                                string[] ls = retLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                if (retLine.ToLower().Contains("khz"))
                                {
                                    parameters[SAParam.MinFrequency] = (float)Convert.ToInt32(ls[ls.Length - 2]);
                                }
                                else
                                {
                                    parameters[SAParam.MinFrequency] = Convert.ToInt32(ls[ls.Length - 2]) * 1000.0f;
                                }
                            }
                            else if (retLine.ToLower().Contains("max"))
                            {
                                string[] ls = retLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                                if (retLine.ToLower().Contains("khz"))
                                {
                                    parameters[SAParam.MaxFrequency] = (float)Convert.ToInt32(ls[ls.Length - 2]);
                                }
                                else
                                {
                                    parameters[SAParam.MaxFrequency] = Convert.ToInt32(ls[ls.Length - 2]) * 1000.0f;
                                }
                            }
                        }
                        catch
                        {
                            this.log("Invalid frequency string");
                        }
                    }
                }
                // The family is taken from the first branch that matches, tested in order. A V2
                // version selects V2 unless the DeviceC entry is 14, in which case the range tests
                // run. For example, min 100 and max 2700000 with isV2ver false give Sub3, and min
                // 50000000 gives Eband.
                if (isV2ver && Convert.ToInt32(parameters[SAParam.DeviceC]) != 14)
                {
                    parameters[SAParam.Family] = SpectrumFamily.V2;
                }
                else if ((float)parameters[SAParam.MinFrequency] < 1000000.0f && (float)parameters[SAParam.MaxFrequency] < 3000001.0f)
                {
                    parameters[SAParam.Family] = SpectrumFamily.Sub3;
                }
                else if ((float)parameters[SAParam.MinFrequency] > 42000000.0f)
                {
                    parameters[SAParam.Family] = SpectrumFamily.Eband;
                }
                else if (isV2ver && CurrentDevice == SC_Device.SC_2_8_V2 || CurrentDevice == SC_Device.SC_24_40_V2 || CurrentDevice == SC_Device.SC_24_43_V2)
                {
                    parameters[SAParam.Family] = SpectrumFamily.V2;
                }
                else
                {
                    parameters[SAParam.Family] = SpectrumFamily.V1;
                }

                // sendCmd closes the port on a write error, so after a failed inventory read the
                // serial path tries to reopen it and ignores any failure doing so.
                try
                {
                    getInventory();
                }
                catch
                {
                    if (!UseServer)
                    {
                        try
                        {
                            _port.Open();
                        }
                        catch { }
                    }
                }
                try
                {
                    // The clock check runs only when no monitor configuration is loaded.
                    if (monitor == null)
                    {
                        setTime();
                    }
                }
                catch
                {
                    if (!UseServer)
                    {
                        try
                        {
                            _port.Open();
                        }
                        catch { }
                    }
                }
                // Sends a level offset of 0 through setDeviceLevelOffset on every detection.
                setDeviceLevelOffset(0);
                // Family is compared with the enum member's name string; V1 devices are sent
                // lcdoff 0 and _lcdOn is set to true.
                if (Family == SpectrumFamily.V1.ToString())
                {
                    _lcdOn = true;
                    sendCmd("lcdoff 0" + NL);
                }
                try
                {
                    // reset failures are ignored, so a loaded monitor is still applied afterwards.
                    reset(restartSweep, false);
                }
                catch { }
                this.log("Monitor = " + monitor);
                if (monitor != null)
                {
                    this.log("Apply monitor settings");
                    // A monitor whose settings cannot be applied is dropped after an error dialog,
                    // and reset runs again with both flags true; an exception from that second
                    // reset is not caught here.
                    try
                    {
                        monitor.applyToSA(monitor.SAPanel);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Monitoring Configuration file ERROR!\r\nSelected Configuration is not valid", "Monitoring Configuration Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        monitor = null;
                        reset(true, true);
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends set and scans the reply for a serial-number line and an overload-level line, each
        /// parsed in its own try so that a bad line is only logged. Values that fail to parse leave
        /// the stored ones unchanged, and nothing happens when the send fails.
        /// </summary>
        void getInventory()
        {
            if (UseServer)
            {
                server.answerString = "";
            }
            if (UseServer)
            {
                server.answerString = "";
            }
            if (sendCmd("set" + NL))
            {
                string ret = "";
                if (UseServer)
                {
                    if (server.readUntil(server.Prompt, 5000, 500))
                    {
                        ret = server.answerString;
                    }
                }
                else
                {
                    Thread.Sleep(200);
                    ret = readFromDevice();
                }
                this.log("Inventory read : " + ret);
                foreach (string retLine in ret.Split(new char[] { '\r', '\n' }))
                {
                    // Lines of ten characters or fewer after trimming are ignored.
                    if (retLine.Trim().Length > 10)
                    {
                        if (retLine.Contains("SerialNumber"))
                        {
                            try
                            {
                                // The last space-separated token is split on underscores: the part
                                // before the first one is the product code and the next part is
                                // the serial number, e.g. 'SerialNumber : ABC_123' gives ABC and
                                // 123. A token without an underscore sets only the product code,
                                // and any further parts are ignored.
                                string[] ls = retLine.Trim().Split(new Char[] { ' ' });
                                if (ls.Length > 2)
                                {
                                    string[] ls2 = ls[ls.Length - 1].Split(new char[] { '_' });

                                    if (ls2[0].Trim().Length > 0)
                                    {

                                        parameters[SAParam.ProductCode] = ls2[0].Trim();
                                        this.log("Product code parsed : " + parameters[SAParam.ProductCode]);
                                    }
                                    if (ls2.Length > 1 && ls2[1].Trim().Length > 0)
                                    {
                                        parameters[SAParam.SerialNumber] = ls2[1].Trim();
                                        this.log("Serial number parsed : " + parameters[SAParam.SerialNumber]);
                                    }
                                }
                            }
                            catch
                            {
                                this.log("Failed to parse product info : " + retLine);
                            }
                        }
                        else if (retLine.Contains("OverLoadLevel"))
                        {
                            try
                            {
                                string[] ls = retLine.Trim().Split(new Char[] { ' ' });
                                if (ls.Length > 2)
                                {
                                    // The last token is parsed with the invariant culture, so a
                                    // dot decimal works whatever the PC locale is. Only values
                                    // strictly between -70 and -1 replace _ovldPower: -25.5 is
                                    // accepted, while -0.5 or -80 are logged but ignored.
                                    float newOvldPower = (float)Convert.ToDouble(ls[ls.Length - 1].Trim(), CultureInfo.InvariantCulture);
                                    this.log("Overload level parsed : " + newOvldPower.ToString(CultureInfo.InvariantCulture));
                                    if (newOvldPower < -1.0 && newOvldPower > -70.0)
                                    {
                                        _ovldPower = newOvldPower;
                                        this.log("Overload level changed!!!");
                                    }
                                }
                            }
                            catch
                            {
                                this.log("Failed to parse overload level : " + retLine);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the device clock up to three times and stops as soon as a reading falls within
        /// five minutes of the PC clock. Only when the third attempt still misses, including when
        /// its send failed, is the user asked whether to write the PC time and date to the device.
        /// </summary>
        void setTime()
        {
            DateTime devDatetime = DateTime.MinValue;
            for (int i = 0, m = 3; i < m; i++)
            {
                if (UseServer)
                {
                    server.answerString = "";
                }
                if (sendCmd("time" + NL))
                {
                    string ret = "";
                    if (UseServer)
                    {
                        if (server.readUntil(server.Prompt, 5000, 500))
                        {
                            ret = server.answerString;
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                        ret = readFromDevice();
                    }
                    this.log("Time read : " + ret);
                    string[] lines = ret.Split(new char[] { '\r', '\n' });

                    // All fields start at zero on each attempt, so a reply missing its time or
                    // date line leaves zeros; a year, month or day of 0 makes the DateTime
                    // constructor throw, and the result becomes MinValue, which is never within
                    // five minutes.
                    devDatetime = new DateTime();
                    int d_year = 0;
                    int d_month = 0;
                    int d_day = 0;
                    int d_hour = 0;
                    int d_min = 0;
                    int d_sec = 0;
                    foreach (string retLine in lines)
                    {
                        if (retLine.Trim().Length > 6)
                        {
                            // A line with a colon is read as hour:minute:second, e.g. '12:30:45',
                            // and a line with a dot is read as year.month.day. Each field is
                            // parsed on its own, so one bad field stays zero while the others are
                            // kept; lines of six characters or fewer are skipped.
                            if (retLine.Contains(":"))
                            {
                                string[] strs = retLine.Trim().Split(new char[] { ':' });
                                if (strs.Length > 2)
                                {
                                    try
                                    {
                                        d_hour = Convert.ToInt32(strs[0]);
                                    }
                                    catch { }
                                    try
                                    {
                                        d_min = Convert.ToInt32(strs[1]);
                                    }
                                    catch { }
                                    try
                                    {
                                        d_sec = Convert.ToInt32(strs[2]);
                                    }
                                    catch { }
                                }
                            }
                            else if (retLine.Contains("."))
                            {
                                string[] ls = retLine.Trim().Split(new char[] { '.' });
                                if (ls.Length > 2)
                                {
                                    try
                                    {
                                        d_year = Convert.ToInt32(ls[0]);
                                    }
                                    catch { }
                                    try
                                    {
                                        d_month = Convert.ToInt32(ls[1]);
                                    }
                                    catch { }
                                    try
                                    {
                                        d_day = Convert.ToInt32(ls[2]);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    try
                    {
                        devDatetime = new DateTime(d_year, d_month, d_day, d_hour, d_min, d_sec);
                    }
                    catch
                    {
                        devDatetime = DateTime.MinValue;
                    }

                    // The absolute difference is used, so the device may be up to five minutes
                    // ahead of or behind the PC.
                    if (Math.Abs((DateTime.Now - devDatetime).TotalMinutes) < 5.0)
                    {
                        break;
                    }
                    else
                    {

                        // Before the next try a bare terminator is sent and whatever arrives
                        // within 2 seconds is discarded, so stale output does not reach the next
                        // time query.
                        sendCmd(NL);
                        System.Threading.Thread.Sleep(2000);
                        readFromDevice();
                    }
                }
                if (Math.Abs((DateTime.Now - devDatetime).TotalMinutes) >= 5.0 && i == m - 1)
                {
                    // Choosing yes sends the time and then the date as space-separated numbers
                    // without zero padding, e.g. 'time 9 5 7', with 500 ms between them; the final
                    // reply is only logged.
                    if (MessageBox.Show(AppRes.DeviceName + "'s time differs from PC time. Do you want to synchronize " + AppRes.DeviceName + "'s time?", "Synchronize Device Time", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        System.DateTime now = System.DateTime.Now;
                        sendCmd("time " + now.Hour + " " + now.Minute + " " + now.Second + NL);
                        Thread.Sleep(500);
                        sendCmd("date " + now.Year + " " + now.Month + " " + now.Day + NL);
                        Thread.Sleep(500);
                        this.log(readFromDevice());
                    }
                }
            }
        }

        /// <summary>
        /// Finds the removable drive that belongs to the device by sending nocard commands and
        /// comparing drive readiness before and after. The result is cached in _driveName together
        /// with the port it was found on.
        /// </summary>
        void getDriveName()
        {
            // Returns early for any server link (tested first, as the port is null then) or for
            // a cached drive on the same port.
            if (UseServer || _driveName != null && _drivePort == _port.PortName)
            {
                return;
            }
            try
            {
                List<string> driveNames = new List<string>();
                stopSweep();
                Thread.Sleep(100);
                sendCmd("nocard" + NL);
                Thread.Sleep(1000);
                // Every removable drive that is ready after the plain nocard command becomes a
                // candidate.
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Removable && drive.IsReady)
                    {
                        this.log("Possible Drive : " + drive.Name + " Type = " + drive.DriveType + " Ready = " + drive.IsReady);
                        driveNames.Add(drive.Name);
                    }
                }
                sendCmd("nocard 1" + NL);
                Thread.Sleep(1000);
                // After nocard 1, a candidate that now reports not ready is taken as the device
                // drive. A candidate listed in any other state is dropped, so the fallback below
                // can only pick one that vanished from the drive list.
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Removable && !drive.IsReady && driveNames.Contains(drive.Name))
                    {
                        _driveName = drive.Name;
                        _drivePort = _port.PortName;
                        this.log("SA drive found : " + drive.Name + " type = " + drive.DriveType + " ready " + drive.IsReady);
                        break;
                    }
                    else if (driveNames.Contains(drive.Name))
                    {
                        driveNames.Remove(drive.Name);
                    }
                }
                if (_driveName == null && driveNames.Count > 0)
                {
                    _driveName = driveNames[0];
                    _drivePort = _port.PortName;
                }
                // nocard is sent again and the port drained, keeping its answer out of later
                // reads; any exception ends the search silently.
                sendCmd("nocard" + NL);
                _port.ReadExisting();
            }
            catch { }
        }

        /// <summary>
        /// Sends stop, then polls every 50 ms until a read contains the prompt marker, eleven empty
        /// reads in a row push the idle count past 500, or 100 passes have run. The prompt is only
        /// recognised when it arrives within a single read.
        /// </summary>
        void stopSweep()
        {

            Thread.Sleep(20);
            sendCmd("stop" + NL);
            Thread.Sleep(20);
            int timeOut = 5000;
            int idleTimeout = 0;
            try
            {
                int i = 0;
                bool promptReceived = false;
                bool timeExpired = false;
                for (i = 0; i < timeOut; i += 50)
                {
                    string readStr = readFromDevice();
                    if (readStr.Length > 0)
                    {
                        idleTimeout = 0;
                    }
                    else
                    {
                        idleTimeout = idleTimeout + 50;
                    }
                    if (idleTimeout > 500)
                    {
                        timeExpired = true;
                        break;
                    }
                    if (readStr.Contains("->"))
                    {
                        promptReceived = true;
                        break;
                    }
                    Thread.Sleep(50);
                }
                // i advances by 50 per pass rather than by measured time, so the logged figure
                // leaves out the time spent inside the reads.
                this.log("Stop sequence : Time passed = " + i + "ms ");
                this.log("Exit Condition : " + (timeExpired ? "With TimeOut" : (promptReceived ? "With Prompt" : "With Idle Timeout")));
            }
            catch (Exception ei)
            {
                Console.WriteLine("Stopsweep ERROR: " + ei.Message);
                if (!UseServer)
                    _detected = false;
            }
        }


        /// <summary>
        /// When an overlay is active, appends the current trace to _realtimeCache and starts a
        /// background compile of a fresh overlay. In every case a copy of the current points is
        /// pushed onto avgStack, which is trimmed to SampleCount entries.
        /// </summary>
        public void UpdateCache()
        {
            if (_overlay != null)
            {
                if (_realtimeCache == null)
                {
                    _realtimeCache = new List<SCC_IMPORT>();
                }
                Point[] trace = new Point[spectrumPoints.Length];
                // trace is sized from spectrumPoints but filled from unmodifiedSpectrumPoints. The
                // two arrays must be the same length, or CopyTo throws.
                unmodifiedSpectrumPoints.CopyTo(trace, 0);
                Point[] mask = new Point[0];
                if (_refLine != null)
                {
                    mask = _refLine.CompiledPoints;
                }

                // Each cache entry is numbered by its position, starting at 1. It snapshots the
                // current settings from the parameters table along with the trace and the
                // reference-line mask, which is empty when no reference line exists. Every
                // unboxing cast requires the stored value to have exactly that type.
                _realtimeCache.Add(new SCC_IMPORT((_realtimeCache.Count + 1).ToString(), (SpectrumFamily)parameters[SAParam.Family], (float)parameters[SAParam.FrequencyStep], (RBW)parameters[SAParam.RBW], (VBW)parameters[SAParam.VBW], (int)parameters[SAParam.Attenuation], (int)parameters[SAParam.Gain], (int)parameters[SAParam.LNA], "", DateTime.Now, trace, RefOffset, -1.0f, 0, 0, DateTime.Now, mask, float.NaN, float.NaN, SCCImportTrace.Normal, CurrentDevice, (Detector)parameters[SAParam.DetMode], (int)parameters[SAParam.Minl], (int)parameters[SAParam.Maxl]));
                SCC_Compiler newOverlay = new SCC_Compiler(_realtimeCache, SCCCompilerType.Overlay, (int)FrequencyStep);
                // The compile runs on its own thread and _overlay is switched to the new compiler
                // right after Start, so its compile may still be running. The compiler is given
                // the same list object that later calls keep appending to.
                Thread compileThread = new Thread(newOverlay.compile);
                compileThread.Start();
                _overlay = newOverlay;
            }
            // Points are structs, so this copy keeps later changes to spectrumPoints out of the
            // queued sample.
            Point[] pts = new Point[spectrumPoints.Length];
            spectrumPoints.CopyTo(pts, 0);
            avgStack.Enqueue(pts);
            // One removal per call keeps the queue at SampleCount as long as that count does not
            // shrink between resets. For example, with SampleCount 4 the fifth push drops the
            // oldest trace.
            if (avgStack.Count > (int)parameters[SAParam.SampleCount])
            {
                avgStack.Dequeue();
            }
            // The counter grows only while a hold mode is active, and startSweep zeroes it on
            // reset.
            if (HoldMode != ValueHoldMode.None)
            {
                _holdSampleCounter++;
            }
        }
        /// <summary>
        /// Never returns. On each pass, about every 10 ms, it either applies queued parameter
        /// changes or keeps continuous sweeps running, and any exception is logged so the loop
        /// carries on.
        /// </summary>
        public void sweepManager()
        {
            bool stopSent = false;
            while (true)
            {
                try
                {
                    if (_detected && !ImportedMode)
                    {
                        // Pending changes stop drawing and send stop once per batch; stopSent
                        // keeps later passes from stopping the sweep again while the user is still
                        // editing.
                        if (ChangedParams.Count > 0)
                        {
                            stopdrawing = true;
                            if (!stopSent)
                            {
                                stopSweep();
                                stopSent = true;
                            }
                            // Changes are debounced: if the count changed during the 500 ms wait
                            // the pass ends and the check repeats, so a new sweep starts only
                            // after a full half second with the count unchanged.
                            int tmpCount = ChangedParams.Count;
                            Thread.Sleep(500);
                            if (tmpCount != ChangedParams.Count)
                            {
                                this.log("Don't start new sweep, user is still changing params");
                                continue;
                            }
                            stopSent = false;
                            this.log("Starting new sweep : changed_count = " + ChangedParams.Count);
                            SAParam[] changed;
                            // Copying and clearing under one lock on ChangedParams keeps the two
                            // steps together for any code that locks the same object.
                            lock (ChangedParams)
                            {
                                changed = new SAParam[ChangedParams.Count];
                                ChangedParams.CopyTo(changed);
                                ChangedParams.Clear();
                            }
                            startNewSweepWithoutReset = false;
                            // A reset sweep with the collected list lets startSweep resend only
                            // the settings that changed.
                            startSweep(true, changed.ToList());
                            stopdrawing = false;
                        }
                        else
                        {
                            bool oldDeviceSweepRestarted = false;
                            // For V1 and Eband the host restarts each sweep itself once one
                            // completes in Start mode, caching the trace first and reusing the
                            // measured _actualSweepTime without a reset.
                            if (Family == SpectrumFamily.V1.ToString() || Family == SpectrumFamily.Eband.ToString())
                            {
                                //old device sweep management - read sweep data and restart
                                if (SweepIsDone && SweepMode == SweepMode.Start)
                                {
                                    this.log("Old device continuous sweep management");
                                    UpdateCache();
                                    startNewSweepWithoutReset = false;
                                    startSweep(false, (float)_actualSweepTime, new List<SAParam>());
                                    oldDeviceSweepRestarted = true;
                                }
                            }
                            if (!oldDeviceSweepRestarted)
                            {
                                // startNewSweepWithoutReset is cleared before the call, so each
                                // request triggers one restart without reset.
                                if (startNewSweepWithoutReset)
                                {
                                    this.log("New Sweep start without reset requested");
                                    UpdateCache();
                                    startNewSweepWithoutReset = false;
                                    startSweep(false, (float)_actualSweepTime, new List<SAParam>());
                                }
                                else
                                {
                                    // For Sub3 and V2 in Start mode no command is sent on
                                    // completion; only the host-side position, prompt flag, done
                                    // flag and start time are reset for the next sweep.
                                    if (Family == SpectrumFamily.Sub3.ToString() || Family == SpectrumFamily.V2.ToString())
                                    {
                                        //new device sweep management
                                        if (SweepIsDone && SweepMode == SweepMode.Start)
                                        {
                                            this.log("New continous sweep management");
                                            UpdateCache();
                                            _position = 0;
                                            _startPrompt = false;
                                            parameters[SAParam.SweepDone] = false;
                                            _sweepStart = DateTime.Now;
                                            stopdrawing = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (ImportedMode && ChangedParams.Count > 0)
                    {
                        stopdrawing = true;
                        do
                        {
                            lock (ChangedParams)
                            {
                                ChangedParams.Clear();
                            }
                            Thread.Sleep(100);
                        } while (ChangedParams.Count != 0);
                        startSweep(true, new List<SAParam>());
                        stopdrawing = false;
                    }
                }
                catch (Exception err)
                {
                    this.log("Sweep manager error!!!");
                    Console.WriteLine(err.ToString());
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Passes -1 as the sweep time, which makes the overload compute SweepTime from the point
        /// count.
        /// </summary>
        bool startSweep(bool reset, List<SAParam> changed)
        {
            return startSweep(reset, -1,changed);
        }

        /// <summary>
        /// In imported mode it only re-filters _activeFile and returns true. Otherwise, under
        /// _writeLock, it resends changed settings and rebuilds buffers when reset is set, sets
        /// SweepTime, drains stale input, builds the family-specific sweep command, sends it and
        /// rewinds the sweep state. The value returned is the result of that send.
        /// </summary>
        bool startSweep(bool reset, float sweepTime, List<SAParam> changed)
        {
            if (ImportedMode)
            {
                filterImportData(_activeFile);
                Console.WriteLine("imported");
                return true;
            }
            bool retValue = false;
            lock (_writeLock)
            {
                _deviceOvld = false;
                if (reset)
                {
                    // idmode is sent for every family except Sub3, and only when SignalID is in
                    // the changed list; it ends with a plain CRLF instead of NL and goes out with
                    // a 10 ms pause per character.
                    if ((SpectrumFamily)parameters[SAParam.Family] != SpectrumFamily.Sub3)
                    {
                        if (changed.Contains(SAParam.SignalID))
                        {
                            string idModeCmd = "idmode " + ((int)parameters[SAParam.SignalID]).ToString() + "\r\n";
                            this.log(idModeCmd);
                            sendCmd(idModeCmd, 10);
                            if (UseServer)
                            {
                                server.readUntil(server.Prompt, 5000, 100);
                            }
                            else
                            {
                                Thread.Sleep(500);
                            }
                            this.log(readFromDevice());
                        }
                    }
                    // _setTrace is a one-shot flag, cleared before the trace command goes out, so
                    // the command is sent once per request with a 30 ms pause per character.
                    if (_setTrace)
                    {
                        _setTrace = false;
                        string trace = (HoldMode == ValueHoldMode.None ? "0" : "0");
                        string traceCmd = "trace " + trace + "\r\n";
                        this.log(traceCmd);
                        sendCmd(traceCmd, 30);
                        if (UseServer)
                        {
                            server.readUntil(server.Prompt, 5000, 100);
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                        this.log(readFromDevice());
                    }
                    // Detector, bandwidth, gain, LNA, attenuation and level offset are sent only
                    // for Sub3 and V2 and only when listed in changed. Each command waits for the
                    // prompt, or 500 ms on the serial path, and logs the reply.
                    if ((SpectrumFamily)parameters[SAParam.Family] == SpectrumFamily.Sub3 || (SpectrumFamily)parameters[SAParam.Family] == SpectrumFamily.V2)
                    {
                        if (changed.Contains(SAParam.DetMode))
                        {
                            string detModeCmd = "dtmode " + ((int)parameters[SAParam.DetMode]).ToString() + NL;
                            this.log(detModeCmd);
                            sendCmd(detModeCmd);
                            if (UseServer)
                            {
                                server.readUntil(server.Prompt, 5000, 100);
                            }
                            else
                            {
                                Thread.Sleep(500);
                            }
                            this.log(readFromDevice());
                        }
                        // RBW and VBW share one command, so a change to either resends both
                        // values, followed by an extra one-second pause.
                        if (changed.Contains(SAParam.RBW) || changed.Contains(SAParam.VBW))
                        {
                            string bwidthCmd = "bwidth " + ((int)parameters[SAParam.RBW]).ToString() + " " + ((int)parameters[SAParam.VBW]).ToString() + NL;
                            this.log(bwidthCmd);
                            sendCmd(bwidthCmd);
                            if (UseServer)
                            {
                                server.readUntil(server.Prompt, 5000, 100);
                            }
                            else
                            {
                                Thread.Sleep(500);
                            }
                            this.log(readFromDevice());
                            Thread.Sleep(1000);
                        }
                        if ((SpectrumFamily)parameters[SAParam.Family] == SpectrumFamily.Sub3 || Family == SpectrumFamily.V2.ToString())
                        {
                            if (changed.Contains(SAParam.Gain))
                            {
                                string gainCmd = "gain " + ((int)parameters[SAParam.Gain]).ToString() + NL;
                                this.log(gainCmd);
                                sendCmd(gainCmd);
                                if (UseServer)
                                {
                                    server.readUntil(server.Prompt, 5000, 100);
                                }
                                else
                                {
                                    Thread.Sleep(500);
                                }
                                this.log(readFromDevice());
                            }
                            if (changed.Contains(SAParam.LNA))
                            {
                                string lnaCmd = "lna " + ((int)parameters[SAParam.LNA]).ToString() + NL;
                                this.log(lnaCmd);
                                sendCmd(lnaCmd);
                                if (UseServer)
                                {
                                    server.readUntil(server.Prompt, 5000, 100);
                                }
                                else
                                {
                                    Thread.Sleep(500);
                                }
                                this.log(readFromDevice());
                            }
                            if (changed.Contains(SAParam.Attenuation))
                            {
                                string attCmd = "att " + ((int)parameters[SAParam.Attenuation]).ToString() + NL;
                                this.log(attCmd);
                                sendCmd(attCmd);
                                if (UseServer)
                                {
                                    server.readUntil(server.Prompt, 5000, 100);
                                }
                                else
                                {
                                    Thread.Sleep(500);
                                }
                                this.log(readFromDevice());
                            }
                        }
                        if (changed.Contains(SAParam.RefOffset))
                        {
                            this.log("Set Ref offset");
                            setDeviceLevelOffset((int)parameters[SAParam.RefOffset]);
                        }
                    }
                    // On reset the hold counter, point arrays and averaging queue restart. An
                    // active overlay is replaced by an empty one and the realtime cache is
                    // dropped; UpdateCache creates a new cache on its next call.
                    _holdSampleCounter = 0;
                    setSpectrumPoints();
                    resetPoints();
                    // The capacity is only an initial size; UpdateCache enforces the SampleCount
                    // limit.
                    avgStack = new Queue<Point[]>((int)parameters[SAParam.SampleCount]);
                    if (_overlay != null)
                    {
                        _realtimeCache = null;
                        _overlay = new SCC_Compiler(new List<SCC_IMPORT>(), SCCCompilerType.Overlay, (int)FrequencyStep);
                    }
                }
                // With sweepTime -1, SweepTime is estimated as (points × 1.57 + 200) / 1000, and
                // V2 divides that by five more. For example, 500 points give 0.985, or 0.197 for
                // V2; desiredSMPCount is fixed at 1.
                int desiredSMPCount = 1;
                if (sweepTime == -1)
                {
                    if (Family == SpectrumFamily.V2.ToString())
                    {
                        parameters[SAParam.SweepTime] = ((spectrumPoints.Length * desiredSMPCount) * 1.57f + 200.0f) / 1000.0f / 5.0f;
                    }
                    else
                    {
                        parameters[SAParam.SweepTime] = ((spectrumPoints.Length * desiredSMPCount) * 1.57f + 200.0f) / 1000.0f;
                    }
                }
                else
                {
                    // An explicit time is rounded to two decimals, e.g. 1.2345 becomes 1.23.
                    parameters[SAParam.SweepTime] = (float)Math.Round(sweepTime, 2);
                }
                Thread.Sleep(10);
                try
                {
                    // V2 in Stop mode skips the drain; in every other case pending input is read
                    // and discarded, and any error is only printed.
                    if (Family == SpectrumFamily.V2.ToString())
                    {
                        if (SweepMode != SweepMode.Stop)
                        {
                            readFromDevice(); //Clean com port
                        }
                    }
                    else
                    {
                        readFromDevice(); //Clean com port
                    }
                }
                catch (Exception erp)
                {
                    Console.WriteLine(erp.Message);
                }
                // Points is announced as changed before the command, after any reset above has
                // rebuilt the arrays.
                NotifyPropertyChanged("Points");
                string command = "";


                // Sub3 and V2 send start and end frequencies as integers cast from the stored
                // floats, with fractions dropped. Sub3 in Stop mode sends stop, and V2 in any mode
                // other than Single or Start leaves the command empty.
                if (Family == SpectrumFamily.Sub3.ToString())
                {
                    if (SweepMode != SweepMode.Stop)
                    {
                        command = "sweepc " + ((int)(float)parameters[SAParam.StartFrequency]).ToString() + " " + ((int)(float)parameters[SAParam.EndFrequency]).ToString() + " \r";
                    }
                    else if (SweepMode == SweepMode.Stop)
                    {
                        command = "stop\r";
                    }
                }
                else if (Family == SpectrumFamily.V2.ToString())
                {
                    if (SweepMode == SweepMode.Single)
                    {
                        command = "sweepu " + ((int)(float)parameters[SAParam.StartFrequency]).ToString() + " " + ((int)(float)parameters[SAParam.EndFrequency]).ToString() + " " + ((int)(float)parameters[SAParam.FrequencyStep]).ToString() + " khz\r";
                    }
                    else if (SweepMode == SweepMode.Start)
                    {
                        command = "sweepc " + ((int)(float)parameters[SAParam.StartFrequency]).ToString() + " " + ((int)(float)parameters[SAParam.EndFrequency]).ToString() + " \r";
                    }
                }
                else
                {
                    // The swip command divides both frequencies by 1000 first, so a start of
                    // 2400000 becomes 2400, and then appends the step and a trailing 1.
                    command = "swip " + ((int)((float)parameters[SAParam.StartFrequency] / 1000.0f)).ToString() + " " + ((int)((float)parameters[SAParam.EndFrequency] / 1000.0f)).ToString() + " " + ((int)(float)parameters[SAParam.FrequencyStep]).ToString() + " 1\r\n";
                }

                if (!ImportedMode)
                {

                    this.log(command);
                    retValue = sendCmd(command);
                }
                // Position, prompt flag, done flag and start time are rewound even when the send
                // failed.
                _position = 0;
                _startPrompt = false;
                parameters[SAParam.SweepDone] = false;
                _sweepStart = DateTime.Now;
            }
            // _executingCmd is cleared outside the lock on every non-imported return.
            _executingCmd = false;
            return retValue;
        }
        /// <summary>
        /// Serial only: up to three times it drains the port, sends dir firmware, waits one second
        /// and collects the last token of each line containing .fw in any case, e.g. '  1234
        /// update.fw' yields update.fw. It stops at the first attempt that finds anything. An empty
        /// list results from the server path, no port, or three answers without firmware entries.
        /// </summary>
        public List<string> getFwFiles()
        {
            List<string> retVal = new List<string>();
            if (_port != null && !UseServer)
            {
                for (int i = 0; i < 3; i++)
                {
                    _port.ReadExisting();
                    sendCmd("dir firmware" + NL);
                    System.Threading.Thread.Sleep(1000);
                    string ret = _port.ReadExisting();
                    log("port ans -" + ret, false);

                    foreach (string retLine in ret.Split(new char[] { '\r', '\n' }))
                    {
                        if (retLine.ToLower().Contains(".fw"))
                        {
                            string[] strs = retLine.Trim().Split(new char[] { ' ' });
                            if (strs.Length > 1)
                            {
                                retVal.Add(strs[strs.Length - 1]);
                            }
                        }
                    }
                    if (retVal.Count > 0)
                    {
                        break;
                    }
                }
            }
            return retVal;
        }
        /// <summary>
        /// Does nothing over the server link. Otherwise it stops the sweep and sends updatefw with
        /// the name lowercased and every .fw removed, e.g. 'Main.FW' becomes 'main', with 125 ms
        /// between characters. A null name throws inside the try and is only logged.
        /// </summary>
        public void startUpgrade(String file)
        {
            if (UseServer)
            {
                return;
            }
            stopSweep();
            try
            {
                sendCmd("updatefw " + file.ToLower().Replace(".fw", "") + NL, 125);
            }
            catch (Exception)
            {
                log("startupgrade failed", false);
            }
        }

        /// <summary>
        /// Returns and consumes whatever has arrived. On the server path it pulls the buffer into
        /// answerString, returns it and empties it; a read failure raises TelnetEvent and rethrows
        /// as a generic exception. On the serial path ReadExisting returns an empty string when
        /// nothing is waiting.
        /// </summary>
        private string readFromDevice()
        {
            if (UseServer)
            {
                try
                {
                    server.readBuffer();
                }
                catch (Exception e)
                {
                    TelnetEvent("Server read error! Error = " + e.Message.ToString());
                    throw new Exception("Failed to read form " + AppRes.DevicePreffix + " Server!");
                }
                string ret = server.answerString;
                server.answerString = "";
                return ret;
            }
            else
            {
                return _port.ReadExisting();
            }
        }

        /// <summary>
        /// On the serial path characters are written one at a time with a 20 ms pause each, so a
        /// 10-character command takes about 200 ms, and a character that fails to write is logged
        /// and skipped. Over the server link the connection is opened first, and a failure closes
        /// it and returns false.
        /// </summary>
        public bool sendCmd(string cmd)
        {
            if (UseServer)
            {
                try
                {
                    server.open();
                    return server.sendString(cmd, ComServer.CHAR_TIMEOUT);
                }
                catch (Exception e)
                {
                    TelnetEvent("Closing Telnet! Cmd send failed! CMD = " + cmd + " Error = " + e.Message.ToString());
                    server.close();
                    return false;
                }
            }
            else
            {
                if (_port == null)
                {
                    SAError = "COM Port Not Found!";
                    return true;
                }
                try
                {
                    string data = cmd;
                    for (int i = 0; i < data.Length; i++)
                    {
                        char Character = data[i];
                        try
                        {
                            _port.Write(Character.ToString());
                            Thread.Sleep(20);
                        }
                        catch
                        {
                            log("Write error", false);
                        }
                    }

                    log("<" + cmd.Trim() + "> sent", true);
                    return true;
                }
                catch (Exception errp)
                {
                    log("COM WRITE ERROR : " + errp.ToString(), true);
                    if (_port != null)
                    {
                        _SAError = _port.PortName + " : " + errp.Message.ToString();
                    }
                    else
                    {
                        _SAError = errp.Message.ToString();
                    }
                    _detected = false;
                    closePort(true);
                }
                return false;
            }
        }

        /// <summary>
        /// Works like sendCmd except that the serial pause per character is chartimeout ms; the
        /// server path ignores it and uses ComServer.CHAR_TIMEOUT. With 125 ms, a 20-character
        /// command takes about 2.5 s to write.
        /// </summary>
        private bool sendCmd(string cmd, int chartimeout)
        {
            if (UseServer)
            {
                try
                {
                    server.open();
                    return server.sendString(cmd, ComServer.CHAR_TIMEOUT);
                }
                catch (Exception e)
                {
                    TelnetEvent("Closing Telnet! Cmd send failed! CMD = " + cmd + " Error = " + e.Message.ToString());
                    server.close();
                    return false;
                }
            }
            else
            {
                if (_port == null)
                {
                    SAError = "COM Port Not Found!";
                    return true;
                }
                try
                {
                    string data = cmd;
                    for (int i = 0; i < data.Length; i++)
                    {
                        char Character = data[i];
                        try
                        {
                            _port.Write(Character.ToString());
                            Thread.Sleep(chartimeout);
                        }
                        catch(Exception erp)
                        {
                            log("Write Error : " + erp.Message, false);
                        }
                    }

                    log("<" + cmd.Trim() + "> sent", true);
                    return true;
                }
                catch (Exception errp)
                {
                    log("COM WRITE ERROR : " + errp.ToString(), true);
                    if (_port != null)
                    {
                        _SAError = _port.PortName + " : " + errp.Message.ToString();
                    }
                    else
                    {
                        _SAError = errp.Message.ToString();
                    }
                    _detected = false;
                    closePort(true);
                }
                return false;
            }
        }
    }

}
