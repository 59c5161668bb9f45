/*
 * Formats frequencies, sets sweep timing, finds and connects the analyzer over a serial port or a
 * remote server, and reads sweep data in a background loop. getValidDevice opens the serial port
 * or moves it to another port, then runs detection. SAReadThread calls it again whenever the link
 * is lost or a read fails. SAReadThread parses one hex level per line into spectrumPoints and the
 * hold arrays, indexed by _position, and sets SweepDone when the point count or the "->" prompt is
 * reached. While SweepDone stays set it runs the monitor's PiB and mask checks and saves files,
 * and it reads no new data until SweepDone is cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
  public partial class TelnoZa : INotifyPropertyChanged
  {
    /// <summary>
    /// Formats a kHz value as GHz text with invariant culture, so the separator is always a dot.
    /// Sub3 gives five decimals and other non-V2 families three. V2 truncates instead of rounding.
    /// Most V2 devices go to 100 kHz with four decimals: 2412345 kHz gives floor(24123.45) = 24123,
    /// which is "2.4123". The three listed V2 devices go to 10 kHz with five decimals: 2412345
    /// gives 241234, which is "2.41234". Their unit text ends with a space.
    /// </summary>
    public string getFreqStringGhz(float valueKhz, bool showUnit)
    {
      string str;
      if (this.Family == SpectrumFamily.Sub3.ToString())
        str = Math.Round(valueKhz / 1000000f, 5).ToString("0.00000", CultureInfo.InvariantCulture) + (showUnit ? " GHz" : "");
      else if (this.Family == SpectrumFamily.V2.ToString())
        str = !(this.CurrentDevice == SC_Device.SC_2_8_V2 || this.CurrentDevice == SC_Device.SC_24_40_V2 || this.CurrentDevice == SC_Device.SC_24_43_V2) ? Math.Round(Math.Floor(valueKhz / 100f) / 10000.0, 4).ToString("0.0000", CultureInfo.InvariantCulture) + (showUnit ? " GHz" : "") : Math.Round(Math.Floor(valueKhz / 10f) / 100000.0, 5).ToString("0.00000", CultureInfo.InvariantCulture) + (showUnit ? " GHz " : "");
      else
        str = Math.Round(valueKhz / 1000000f, 3).ToString("0.000", CultureInfo.InvariantCulture) + (showUnit ? " GHz" : "");
      return str;
    }

    /// <summary>
    /// Uses getFreqStringMhz when Unit is MHz; any other unit gets GHz formatting.
    /// </summary>
    public string getFreqString(float valueKhz, bool showUnit)
    {
      if (this.Unit == FrequencyUnit.MHz)
        return this.getFreqStringMhz(valueKhz, showUnit);
      return this.getFreqStringGhz(valueKhz, showUnit);
    }

    /// <summary>
    /// Divides a whole-sweep time by PointsCount to get a per-point time, then lets setPointTime
    /// clamp and store it. For example, 2.5 s over 100 points gives 0.025 s per point.
    /// </summary>
    private bool setSweepTime(float time)
    {
      float pointTime = time / (float) this.parameters[SAParam.PointsCount];
      return this.setPointTime(pointTime);
    }

    /// <summary>
    /// Stores both the per-point measuring time and the sweep time, and always returns true.
    /// </summary>
    private bool setPointTime(float time)
    {
      float measTime = time;
      // A time above 0.025 becomes 0.025 and one below 0.00025 becomes 0.0005. Values from 0.00025
      // up to 0.025 pass unchanged.
      if (measTime > 0.025)
        measTime = 0.025f;
      else if (measTime < 0.00025)
        measTime = 0.0005f;
      this.parameters[SAParam.MeasTime] = measTime;
      // SweepTime is rebuilt from the unclamped time, so it keeps the requested value even when
      // MeasTime was clamped. With 0.05 s per point and 100 points, MeasTime is 0.025 but
      // SweepTime is 5.
      this.parameters[SAParam.SweepTime] = time * (float) this.parameters[SAParam.PointsCount];
      return true;
    }

    /// <summary>
    /// Reconnects and detects only when the serial port is closed or nothing is detected yet. In
    /// server mode, or with no port object, the port counts as closed. Returns true only when a
    /// fresh detection succeeds, so a link that is already open and detected also returns false.
    /// With auto-detect on, a failed attempt moves _port to the next port name for the next call.
    /// </summary>
    private bool getValidDevice()
    {
      bool portClosed = true;
      bool detected = this._detected;
      if (!this.UseServer && this._port != null)
        portClosed = !this._port.IsOpen;
      if (portClosed || !detected)
      {
        try
        {
          // Clears the identity values first, so values from an earlier device don't survive a
          // failed detection.
          this.parameters[SAParam.Version] = null;
          this.parameters[SAParam.SerialNumber] = null;
          this.parameters[SAParam.ProductCode] = null;
          List<string> list = new List<string>();
          if (!this.UseServer)
          {
            try
            {
              // Port enumeration errors are swallowed and the list stays empty; with auto-detect
              // this leads to the "No devices found" error below.
              list = new List<string>(SerialPort.GetPortNames());
              if (list != null)
              {
                string str = "Ports detected: ";
                foreach (string name in list)
                  str = str + name + ";";
                this.log(str);
              }
            }
            catch
            {
            }
            if (this._port != null && !this._port.IsOpen)
            {
              // Without auto-detect, a configured port missing from the system list fails at once.
              // An error while opening is only logged, and detection still runs.
              if (!this._autoDetect && !list.Contains(this._port.PortName))
              {
                this._SAError = this._port.PortName + " : Port not found!";
                return false;
              }
              try
              {
                this._port.Open();
                this.log(this._port.ToString() + " : opened successfully!");
              }
              catch (Exception ex)
              {
                this.log("Port open error : " + ex.ToString() + " Trace " + ex.StackTrace);
              }
            }
          }
          try
          {
            this.log("Detecting " + AppRes.DevicePreffix + " ...");
            // An exception from detect counts as not detected.
            detected = this.detect(true);
          }
          catch (Exception ex)
          {
            Console.WriteLine(ex);
            detected = false;
          }
          if (detected)
          {
            this.log("Device Detected!");
            // On success it clears the imported-file state so the display returns to live data. It
            // also announces the realtime title and sets _detected, which lets SAReadThread start
            // reading.
            this.getDriveName();
            this.startNewSweepWithoutReset = true;
            this._importedFiles = null;
            this._importedMode = false;
            this._activeFile = -1;
            this._importedTime = DateTime.Now;
            this.NotifyPropertyChanged(TelnoZa.TITLE_REALTIME);
            this._detected = true;
            return true;
          }
          this.log("Device NOT Detected!");
          if (this._autoDetect)
          {
            // Auto-detect closes the port before choosing another one. In server mode the list is
            // always empty, so a failed detection reports that no devices were found.
            this.closePort(false);
            if (list.Count == 0)
            {
              this._SAError = "No devices found connected";
              return false;
            }
            // The choice wraps around the list. With COM3, COM4 and COM5, a failed COM5 moves to
            // COM3 and a failed COM3 moves to COM4. A missing port object, or a name not in the
            // list, starts again at the first name. With only one name the current port is kept.
            if (this._port == null || list.IndexOf(this._port.PortName) == -1)
              this._port = new SerialPort(list[0], this._portBaud, Parity.None, 8, StopBits.One);
            else if (list.Count > 1)
            {
              if (list.IndexOf(this._port.PortName) + 1 == list.Count)
                this._port = new SerialPort(list[0], this._portBaud, Parity.None, 8, StopBits.One);
              else
                this._port = new SerialPort(list[list.IndexOf(this._port.PortName) + 1], this._portBaud, Parity.None, 8, StopBits.One);
            }
            // Publishes the chosen name in the static PortName.
            TelnoZa.PortName = this._port.PortName;
          }
        }
        catch (Exception ex)
        {
          // Any other failure is logged and, when a port exists, reported as inaccessible; the
          // result is false.
          this.log("Get valid device error : " + ex.ToString());
          if (this._port != null)
            this._SAError = this._port.PortName + " Inaccessible";
        }
      }
      return false;
    }

    /// <summary>
    /// Loops until a ThreadAbortException arrives. On each pass it waits (mode Stop or a command is
    /// running), handles a finished sweep, reads new text, or re-detects the device. buffer keeps
    /// partial text between passes, so a value split across two reads is joined before parsing.
    /// </summary>
    private void SAReadThread()
    {
      string buffer = "";
      string lastBuffer = "";
      // startPromptTimeout is the silence allowed after '#' before recovery starts. restartTimeout
      // is how long to wait for '#' after a sweep start before asking for a restart.
      int startPromptTimeout = this.UseServer ? 5000 : 5000;
      int restartTimeout = this.UseServer ? 2000 : 5000;
      // Taken from the monitor's SAPanel on first use; it supplies the marker and PM values when
      // files are written.
      SA_Display saDisplay = null;
      while (true)
      {
        if (this.SweepMode != SpectrumAnalyzerControl.SweepMode.Stop)
        {
          bool portOpen = false;
          if (this._port != null)
            portOpen = this._port.IsOpen;
          if (this._detected && (portOpen || this.UseServer))
          {
            // While another command is using the link, the loop stays out and drops any partial
            // text, because replies to that command are not sweep data.
            if (this._executingCmd)
            {
              Thread.Sleep(10);
              buffer = "";
              continue;
            }
            // In Start mode a finished sweep is checked by the monitor; in any other mode the loop
            // just waits.
            if ((bool) this.parameters[SAParam.SweepDone])
            {
              if (this._executingCmd)
                continue;
              if ((SweepMode) this.parameters[SAParam.SweepMode] == SpectrumAnalyzerControl.SweepMode.Start)
              {
                if (this.monitor != null)
                {
                  DateTime now = DateTime.Now;
                  if (saDisplay == null)
                    saDisplay = this.monitor.SAPanel;
                  bool pibFailed = false;
                  bool maskFailed = false;
                  int? pibTarget = this.monitor.PibTarget;
                  // The PiB check needs both a target and PM on the panel. With target -40,
                  // reading -46 and delta 5, the error is 6, which is more than 5, so a fail is
                  // counted. With no PibDelta, no fail is counted.
                  if (pibTarget.HasValue && this.monitor.SAPanel.PM)
                  {
                    float pibError = Math.Abs(this.monitor.SAPanel.PiBValue - this.monitor.PibTarget.Value);
                    int? pibDelta = this.monitor.PibDelta;
                    if (pibDelta.HasValue && pibError > pibDelta.Value)
                    {
                      this.monitor.Statistics["PiB Fails"] = Convert.ToInt32(this.monitor.Statistics["PiB Fails"]) + 1;
                      pibFailed = true;
                    }
                  }
                  // The mask check counts only when the reference line exists and is visible.
                  if (this._refLine != null && this._refLine.Visible && !this._refLine.isPassing(this.spectrumPoints, (int) this.FrequencyStep))
                  {
                    this.monitor.Statistics["Mask Fails"] = Convert.ToInt32(this.monitor.Statistics["Mask Fails"]) + 1;
                    maskFailed = true;
                  }
                  // Saving waits for a complete result: either single-sample mode or an averaging
                  // stack filled to SampleCount.
                  if (this.SampleCount == 1 || this.SampleCount == this.avgStack.Count)
                  {
                    // SaveMode "all" saves every sweep that reaches here, with no suffix. "pib"
                    // and "mask" save only their own failures, with "_FAIL".
                    if (pibFailed && this.monitor.SaveMode == "pib" || maskFailed && this.monitor.SaveMode == "mask" || this.monitor.SaveMode == "all")
                    {
                      string suffix = "";
                      if (this.monitor.SaveMode != "all")
                        suffix = "_FAIL";
                      DateTime dateTime = DateTime.Now;
                      string imagePath = this.monitor.ResultsDir + "\\" + dateTime.ToString(SpectrumMonitor.DIR_FORMAT) + "\\" + dateTime.ToString(SpectrumMonitor.SCC_FORMAT) + suffix + ".jpg";
                      // Saves are throttled: nothing is written until SaveInterval seconds have
                      // passed since LastSave. A throttled sweep is not pushed to the results
                      // either.
                      if ((DateTime.Now - this.monitor.LastSave).TotalSeconds >= this.monitor.SaveInterval)
                      {
                        try
                        {
                          // A new day folder resets the daily file counter to zero.
                          if (!Directory.Exists(this.monitor.ResultsDir + "\\" + dateTime.ToString(SpectrumMonitor.DIR_FORMAT)))
                          {
                            Directory.CreateDirectory(this.monitor.ResultsDir + "\\" + dateTime.ToString(SpectrumMonitor.DIR_FORMAT));
                            this.monitor.Statistics["Files Saved Today"] = 0;
                          }
                          // Marker X is written only when marker 0 is active, and PM frequency and
                          // bandwidth only when PM is on; otherwise NaN is written.
                          this.writeSccFile(this.monitor.ResultsDir + "\\" + dateTime.ToString(SpectrumMonitor.DIR_FORMAT) + "\\" + dateTime.ToString(SpectrumMonitor.SCC_FORMAT) + suffix + ".scc", saDisplay.Markers[0].Type != Marker.None ? this.monitor.SAPanel.Markers[0].LocationOnSpectrum.X : float.NaN, saDisplay.PM ? saDisplay.PMFreq : float.NaN, saDisplay.PM ? saDisplay.PMBw : float.NaN);
                          this.monitor.LastSave = DateTime.Now;
                          this.monitor.Statistics["Files Saved"] = Convert.ToInt32(this.monitor.Statistics["Files Saved"]) + 1;
                          this.monitor.Statistics["Files Saved Today"] = Convert.ToInt32(this.monitor.Statistics["Files Saved Today"]) + 1;
                          if (this.monitor.SaveImages)
                            using (FileStream jpg = File.Create(imagePath)) this.monitor.SAPanel.getSpectrumImageForFile(dateTime.ToString(TelnoZa.FORMAT_DATE_TIME), double.NaN, double.NaN, double.NaN).Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                        catch
                        {
                          // A failed write clears imagePath, so the result entry carries no image.
                          imagePath = "";
                        }
                        // Uses a non-short-circuit OR; either failure marks an alert as active for
                        // the SaveAtAlertEnd branch.
                        if (pibFailed | maskFailed)
                          this.monitor.LastSweepFailed = true;
                        List<string> violations = new List<string>();
                        if (maskFailed)
                        {
                          // Rows are sorted by Delta, largest first. The list holds pairs of MHz
                          // frequency text and the column 1 value, and skips a frequency already
                          // listed. It stops at MaxViolations pairs, so 3 gives at most 6 entries.
                          DataRow[] rows = this._refLine.getMaskViolations(this.spectrumPoints, this.FrequencyStep).Select("", "[Delta] DESC");
                          for (int index = 0; index < rows.Length; ++index)
                          {
                            string freqStringMhz = this.getFreqStringMhz((float) rows[index][0], false);
                            if (!violations.Contains(freqStringMhz))
                            {
                              violations.Add(freqStringMhz);
                              violations.Add(rows[index][1].ToString());
                            }
                            if (violations.Count >= this.monitor.MaxViolations * 2)
                              break;
                          }
                        }
                        this.monitor.pushResult(dateTime, violations, imagePath, false);
                      }
                    }
                    else if (this.monitor.SaveAtAlertEnd && this.monitor.LastSweepFailed)
                    {
                      // Reached when this sweep needs no save but an alert was active. It writes
                      // one "_OK" record marking the end of the alert, skips the SaveInterval
                      // throttle, and clears LastSweepFailed. Mode "all" never gets here.
                      DateTime dateTime = DateTime.Now;
                      string imagePath = this.monitor.ResultsDir + "\\" + dateTime.ToString(SpectrumMonitor.DIR_FORMAT) + "\\" + dateTime.ToString(SpectrumMonitor.SCC_FORMAT) + "_OK.jpg";
                      try
                      {
                        if (!Directory.Exists(this.monitor.ResultsDir + "\\" + dateTime.ToString(SpectrumMonitor.DIR_FORMAT)))
                        {
                          Directory.CreateDirectory(this.monitor.ResultsDir + "\\" + dateTime.ToString(SpectrumMonitor.DIR_FORMAT));
                          this.monitor.Statistics["Files Saved Today"] = 0;
                        }
                        this.writeSccFile(this.monitor.ResultsDir + "\\" + dateTime.ToString(SpectrumMonitor.DIR_FORMAT) + "\\" + dateTime.ToString(SpectrumMonitor.SCC_FORMAT) + "_OK.scc", saDisplay.Markers[0].Type != Marker.None ? this.monitor.SAPanel.Markers[0].LocationOnSpectrum.X : float.NaN, saDisplay.PM ? saDisplay.PMFreq : float.NaN, saDisplay.PM ? saDisplay.PMBw : float.NaN);
                        this.monitor.LastSave = DateTime.Now;
                        this.monitor.Statistics["Files Saved"] = Convert.ToInt32(this.monitor.Statistics["Files Saved"]) + 1;
                        this.monitor.Statistics["Files Saved Today"] = Convert.ToInt32(this.monitor.Statistics["Files Saved Today"]) + 1;
                        if (this.monitor.SaveImages)
                          using (FileStream jpg = File.Create(imagePath)) this.monitor.SAPanel.getSpectrumImageForFile(dateTime.ToString(TelnoZa.FORMAT_DATE_TIME), double.NaN, double.NaN, double.NaN).Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
                      }
                      catch
                      {
                        imagePath = "";
                      }
                      this.monitor.pushResult(dateTime, new List<string>(), imagePath, true);
                      this.monitor.LastSweepFailed = false;
                    }
                  }
                  // Counted and summarised on each pass through this block, including passes that
                  // saved nothing.
                  this.monitor.Statistics["Sweeps"] = Convert.ToInt32(this.monitor.Statistics["Sweeps"]) + 1;
                  this.monitor.pushSummary();
                  Console.WriteLine("MonProc = " + (DateTime.Now - now).TotalMilliseconds);
                  // Syncs the device LCD: it sends lcdoff 1 when the monitor wants the LCD off and
                  // lcdoff 0 when on. _lcdOn changes only after a successful send, so a failed
                  // send is retried on a later pass.
                  if (this._lcdOn != this.monitor.LCDOn)
                  {
                    try
                    {
                      this.sendCmd("lcdoff " + Convert.ToInt32(!this.monitor.LCDOn).ToString());
                      this._lcdOn = this.monitor.LCDOn;
                    }
                    catch
                    {
                    }
                  }
                }
                // Non-V2 families drop any leftover text after a finished sweep; V2 keeps it in
                // buffer.
                if (this.Family != SpectrumFamily.V2.ToString())
                  buffer = "";
                Thread.Sleep(10);
              }
              else
              {
                Thread.Sleep(10);
                continue;
              }
            }
            // Still done, so the loop waits for SweepDone to be cleared before reading again.
            if ((bool) this.parameters[SAParam.SweepDone])
              continue;
            if (this._executingCmd)
              continue;
            try
            {
              // In server mode the answer is moved out and then cleared, so the same text isn't
              // appended twice.
              if (this.UseServer)
              {
                this.server.readBuffer();
                buffer = buffer + this.server.answerString;
                this.server.answerString = "";
              }
              else
              {
                string str = this._port.ReadExisting();
                buffer = buffer + str;
                if (buffer.Contains("#"))
                  this.log("# received on " + DateTime.Now);
              }
              if (buffer.Length > 0)
                this.successfullRead = DateTime.Now;
              // After '#', silence longer than startPromptTimeout starts recovery. On serial it
              // throws into the handler below, which closes the port and re-detects. In server
              // mode it sends a CR and waits up to 5000 ms for the prompt, closes the server if
              // none comes, then asks for a new sweep.
              if (this._startPrompt && (DateTime.Now - this.successfullRead).TotalMilliseconds > startPromptTimeout)
              {
                if (!this.UseServer)
                  throw new Exception("No response from device");
                this.server.answerString = "";
                this.server.sendString("\r", 0);
                if (!this.server.readUntil(this.server.Prompt, 5000, 100))
                {
                  this.SAError = "Remote server is not responding!";
                  this.TelnetEvent("Start Prompt OK! NO-response timeout exceeded in sweep process!");
                  this.server.close();
                }
                this.startNewSweepWithoutReset = true;
              }
              else if ((DateTime.Now - this.successfullRead).TotalMilliseconds > TelnoZa.NO_RESPONSE_TIMEOUT)
              {
                // Silence longer than NO_RESPONSE_TIMEOUT uses the same server recovery; on serial
                // it only asks for a new sweep.
                if (this.UseServer)
                {
                  this.server.answerString = "";
                  this.server.sendString("\r", 0);
                  if (!this.server.readUntil(this.server.Prompt, 5000, 100))
                  {
                    this.SAError = "Remote server is not responding!";
                    this.TelnetEvent("NO-response timeout exceeded in sweep process!");
                    this.server.close();
                  }
                  this.startNewSweepWithoutReset = true;
                }
                else
                {
                  try
                  {
                    this.startNewSweepWithoutReset = true;
                  }
                  catch
                  {
                    MessageBox.Show(AppRes.DeviceName + " device is not responding! Please restart device and then press Ok to continue.", "Device Not Responding", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    throw new Exception("No response from device");
                  }
                }
              }
              // Nothing to parse yet.
              if (buffer.Length == 0)
              {
                Thread.Sleep(20);
                continue;
              }
              // '#' marks the start of sweep data. Text up to and including the first '#' is
              // thrown away, and so is any "->" in the rest.
              if (!this._startPrompt && buffer.Contains("#"))
              {
                this.log("SWEEP data start prompt received!");
                this._startPrompt = true;
                buffer = buffer.IndexOf('#') + 1 != buffer.Length ? buffer.Substring(buffer.IndexOf('#') + 1) : "";
                buffer = buffer.Replace("->", "");
              }
              else if (this._startPrompt && buffer.Contains("->"))
              {
                // Once started, "->" is the end prompt. The sweep is marked done even if fewer
                // than PointsCount values arrived, and the values before the prompt are still
                // parsed below.
                buffer = buffer.Trim().Replace("->", "");
                this.parameters[SAParam.SweepDone] = true;
                this._actualSweepTime = (DateTime.Now - TelnoZa._sweepStart).TotalSeconds;
                this.log("Sweep done in (Prompt received): " + this._actualSweepTime.ToString() + " sec");
                if (this.Family == SpectrumFamily.V2.ToString() && (SweepMode) this.parameters[SAParam.SweepMode] == SpectrumAnalyzerControl.SweepMode.Stop)
                {
                  // A V2 sweep whose mode is now Stop is halted on the device, and _position goes
                  // back to zero.
                  this.stopSweep();
                  this._position = 0;
                }
              }
              else if (!this._startPrompt)
              {
                // In server mode, text containing "ver" before '#' means the start command failed.
                // The loop waits one second and asks for a new sweep.
                if (this.UseServer && buffer.Contains("ver"))
                {
                  Thread.Sleep(1000);
                  this.log("Sweep start command failed! restaring sweep ...");
                  this.TelnetEvent("Restart sweep without closing telnet");
                  this.startNewSweepWithoutReset = true;
                  continue;
                }
                // If no '#' and no points have arrived within restartTimeout of the sweep start,
                // it throws away the buffered and pending port text and asks for a restart.
                if (this._position == 0 && (DateTime.Now - TelnoZa._sweepStart).TotalMilliseconds > restartTimeout)
                {
                  this.log("Restarting sweep");
                  buffer = "";
                  if (!this.UseServer)
                    this._port.ReadExisting();
                  this.startNewSweepWithoutReset = true;
                  continue;
                }
                Thread.Sleep(10);
                continue;
              }
            }
            catch (ThreadAbortException)
            {
              // An abort ends the thread by leaving the loop.
              this.log("Realtime thread was stoped");
              break;
            }
            catch (Exception ex)
            {
              this.log("Read thread exception : " + ex.Message.ToString());
              // Shows the error text paired with 2000. A serial link is closed, marked undetected
              // and re-detected at once. A server link is closed and a new sweep is requested.
              this._temporaryMessage = new object[2] { ex.Message.ToString(), 2000 };
              if (!this.UseServer)
              {
                this.closePort(true);
                this._detected = false;
                this.getValidDevice();
              }
              else
              {
                this.TelnetEvent("Closing Telnet! Sweep read Error! Error = " + ex.Message.ToString());
                this.server.close();
                this.startNewSweepWithoutReset = true;
              }
              continue;
            }
            // Each point is one line holding a two-digit hex byte, sometimes followed by '^' for
            // overload. A line is parsed only once at least three characters and a newline are
            // present; otherwise the loop stops and waits for more text.
            while (buffer.Length >= 3 && this._startPrompt)
            {
              lastBuffer = buffer;
              try
              {
                int index = buffer.IndexOf('\n');
                // Repairs lines longer than two characters. A '#' at position 1 or 2 drops the
                // characters before it. A four-character line is treated as two values run
                // together and split: "1F2A\n" becomes "1F\n2A\n". A three-character "XX^" line is
                // left as it is.
                if (index > 2)
                {
                  if (buffer.IndexOf('#') <= 2 && buffer.IndexOf('#') > 0)
                  {
                    int startIndex = buffer.IndexOf('#');
                    Console.WriteLine(" # found before NL");
                    Console.WriteLine(" # in position " + buffer.IndexOf('#'));
                    buffer = buffer.Substring(startIndex, buffer.Length - startIndex);
                    index = buffer.IndexOf('\n');
                  }
                  else if (index == 4)
                  {
                    try
                    {
                      buffer = buffer.Insert(2, "\n");
                      Console.WriteLine("UPDATED data: " + buffer.Substring(0, index + 1));
                      index = buffer.IndexOf('\n');
                    }
                    catch
                    {
                      Console.WriteLine("can not parse data: " + buffer.Substring(0, index));
                    }
                  }
                }
                if (index < 0)
                  break;
                string line = buffer.Substring(0, index + 1);
                string value = line.Trim();
                // The rest of buffer starts at the newline and is trimmed, so line endings and
                // blank lines drop out.
                buffer = buffer.Substring(index, buffer.Length - index).TrimStart();
                if (line.Trim().Length == 0)
                  continue;
                // A single character is either half a value or a lone '^'. If the next line is
                // short, a '^' sets overload and is dropped. Any other character is put back in
                // front so it joins the next one: "A\n3\n" becomes "A3\n". Otherwise parsing
                // pauses for more data.
                if (value.Length == 1)
                {
                  if (buffer.IndexOf('\n') < 2 && buffer.Length >= 2)
                  {
                    if (value[0] == '^')
                    {
                      this._deviceOvld = true;
                      continue;
                    }
                    buffer = value + buffer.TrimStart();
                    continue;
                  }
                  Console.WriteLine(line);
                  break;
                }
                // Default families read the byte as signed, so "F6" gives -10.
                int level = (sbyte) Convert.ToByte(value.TrimEnd('^'), 16);
                // Sub3 and V2 send an unsigned byte, and the level is its negation: "5A" gives
                // -90.
                if (this.parameters[SAParam.Family].ToString() == SpectrumFamily.Sub3.ToString() || this.parameters[SAParam.Family].ToString() == SpectrumFamily.V2.ToString())
                {
                  level = Convert.ToByte(value.TrimEnd('^'), 16);
                  level *= -1;
                }
                // The overload flag follows the latest value: set for "XX^", cleared for anything
                // else.
                if (line.Trim().Length == 3 && line[2] == '^')
                {
                  Console.WriteLine("OVERLOAD: " + line.Trim());
                  this._deviceOvld = true;
                }
                else
                  this._deviceOvld = false;
                // Adds RefOffset, adds Attenuation only when positive, and subtracts Gain; the
                // result is then clamped to PowerMin..PowerMax. Raw -90 with attenuation 10 gives
                // -80.
                if ((int) this.parameters[SAParam.RefOffset] != 0)
                  level += (int) this.parameters[SAParam.RefOffset];
                if ((int) this.parameters[SAParam.Attenuation] > 0)
                  level += (int) this.parameters[SAParam.Attenuation];
                if ((int) this.parameters[SAParam.Gain] != 0)
                  level -= (int) this.parameters[SAParam.Gain];
                if (level < (float) this.parameters[SAParam.PowerMin])
                  level = (int) (float) this.parameters[SAParam.PowerMin];
                else if (level > (float) this.parameters[SAParam.PowerMax])
                  level = (int) (float) this.parameters[SAParam.PowerMax];
                // X is the frequency of this point, StartFrequency plus FrequencyStep times
                // _position, truncated to int. Start 2400000, step 500 and position 4 give
                // 2402000.
                Point point = new Point((int) ((float) this.parameters[SAParam.FrequencyStep] * this._position + (float) this.parameters[SAParam.StartFrequency]), level);
                this.unmodifiedSpectrumPoints[this._position] = point;
                this.spectrumPoints[this._position] = point;
                // The hold arrays keep the highest and lowest level for each point. When
                // _holdSampleCounter is 0, the new value replaces the old ones and a new hold
                // begins.
                if ((ValueHoldMode) this.parameters[SAParam.ValueHold] == ValueHoldMode.MaxHold || (ValueHoldMode) this.parameters[SAParam.ValueHold] == ValueHoldMode.MinMaxHold)
                {
                  if (this.maxHoldSpectrumPoints[this._position].Y < point.Y || this._holdSampleCounter == 0)
                    this.maxHoldSpectrumPoints[this._position] = point;
                }
                if ((ValueHoldMode) this.parameters[SAParam.ValueHold] == ValueHoldMode.MinHold || (ValueHoldMode) this.parameters[SAParam.ValueHold] == ValueHoldMode.MinMaxHold)
                {
                  if (this.minHoldSpectrumPoints[this._position].Y > point.Y || this._holdSampleCounter == 0)
                    this.minHoldSpectrumPoints[this._position] = point;
                }
                ++this._position;
                // A parsed value clears any error text.
                this._SAError = "";
              }
              catch (Exception ex)
              {
                // Logs the raw buffer with newlines shown as {NL}. If no point has parsed more
                // than 200 ms after the sweep start, the sweep restarts; otherwise the bad line is
                // skipped and parsing goes on.
                if (lastBuffer != null)
                  this.log("Error at position : " + this._position + " Received : [" + lastBuffer.Replace("\n", "{NL}") + "] ERROR : " + ex.Message.ToString());
                if (this._position == 0 && (DateTime.Now - TelnoZa._sweepStart).TotalMilliseconds > 200.0)
                {
                  this.log("Read timed out. Restarting sweep from parser.");
                  buffer = "";
                  this.startNewSweepWithoutReset = true;
                  break;
                }
                continue;
              }
              // Reaching PointsCount ends the sweep unless "->" already did. PointsCount is stored
              // as a float, hence the cast. The serial log also shows the bytes still waiting on
              // the port.
              if (this._position == (float) this.parameters[SAParam.PointsCount] && !(bool) this.parameters[SAParam.SweepDone])
              {
                this.parameters[SAParam.SweepDone] = true;
                this._actualSweepTime = (DateTime.Now - TelnoZa._sweepStart).TotalSeconds;
                try
                {
                  if (this.UseServer)
                    this.log("Sweep done in (Points count reached): " + this._actualSweepTime.ToString() + " sec.");
                  else
                    this.log("Sweep done in (Points count reached): " + this._actualSweepTime.ToString() + " sec. Port bytes: " + this.Port.BytesToRead + " Readbuffer: " + buffer.Length);
                }
                catch (Exception)
                {
                }
                break;
              }
              // Already finished by "->", so parsing stops; any further text stays in buffer.
              if (this._position == (float) this.parameters[SAParam.PointsCount] && (bool) this.parameters[SAParam.SweepDone])
                break;
            }
            // A finished sweep goes straight to the monitoring above, before the sweep manager
            // clears SweepDone for the next one.
            if (!(bool) this.parameters[SAParam.SweepDone])
              Thread.Sleep(10);
            continue;
          }
          // Reached when the device is not detected or the serial port is closed.
          this.log("Detected = " + this.IsDetected.ToString() + " Detecting ...");
          if (this.UseServer && this._detected)
            continue;
          // Waits one second between attempts. It then resets _lastSavedTime and successfullRead,
          // so the no-response timeouts count from the reconnection.
          Thread.Sleep(1000);
          this.getValidDevice();
          this.log("Detect finished! Detected = " + this.IsDetected.ToString());
          this._lastSavedTime = DateTime.Now;
          this.successfullRead = DateTime.Now;
        }
        else
        {
          Thread.Sleep(10);
          // After a stop, a later start must receive '#' again before any parsing.
          this._startPrompt = false;
        }
      }
    }

    /// <summary>
    /// Sends "offset N" up to five times. In server mode it waits up to 5000 ms for the prompt and
    /// takes that answer; on serial it waits 100 ms and reads whatever has arrived. V1 succeeds
    /// only when the lowercased reply contains "levoffset 0 db". Other families succeed after the
    /// first send, whatever the reply. Five V1 misses return false.
    /// </summary>
    private bool setDeviceLevelOffset(int offset)
    {
      for (int index = 0; index < 5; ++index)
      {
        if (this.UseServer)
          this.server.answerString = "";
        string str = "";
        this.sendCmd("offset " + offset + this.NL);
        if (this.UseServer)
        {
          if (this.server.readUntil(this.server.Prompt, 5000, 100))
            str = this.server.answerString;
        }
        else
        {
          Thread.Sleep(100);
          str = this._port.ReadExisting();
        }
        this.log("Offset change : " + str);
        if (this.Family == SpectrumFamily.V1.ToString())
        {
          if (str.ToLower().Contains("levoffset 0 db"))
            return true;
        }
        else
          return true;
      }
      return false;
    }
  }
}
