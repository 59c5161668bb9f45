/*
 * Drives SYSTEM > OPTIONS (SettingsWindow), the developer dialog with its event log, and
 * AppSettings' reading and writing of the settings file. The constructor keeps a copy of the
 * settings file, deletes it and refreshes the static AppSettings, so every test starts from
 * defaults, and Dispose writes the copy back. Options clicks the menu button while a timer waits
 * for the modal window and runs the test's action inside its message loop; any exception from that
 * action is rethrown on return. Windows are hidden and their connections closed rather than
 * closed, because closing the main form would end the whole run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeviceStandIn;
using SimpleSettings;
using Xunit;
using static SpectrumAnalyzerControl.Tests.Ui;

namespace SpectrumAnalyzerControl.Tests
{
    /// <summary>
    /// SYSTEM - OPTIONS, the developer dialog with the event log, and the settings rules, through the
    /// main window as the program opens them, against the stand-in device. The settings file is the
    /// one under $HOME (run with HOME set to a temp folder); it is put back after each test.
    /// </summary>
    public class OptionsTests : IDisposable
    {
        /// <summary>
        /// The settings file lives in the Personal folder, which resolves from HOME under the run
        /// described above.
        /// </summary>
        static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Spectrum Manager", "app_settings.txt");
        /// <summary>
        /// The path is joined with a backslash; while this file exists the window shows _bDevMenu,
        /// which is why the DevDlg test creates it.
        /// </summary>
        static readonly string DevCfg = SAMainWnd.WORKING_DIR + "\\" + SAMainWnd.DEV_CFG_FILE;
        readonly string _before;
        /// <summary>
        /// Records whether the file existed before the test, so Dispose deletes only a file this
        /// test created.
        /// </summary>
        readonly bool _hadDevCfg = File.Exists(DevCfg);
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "hG_options_" + Guid.NewGuid().ToString("N"));

        public OptionsTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            Directory.CreateDirectory(_tmp);
            // A null _before means there was no file, and Dispose then deletes rather than
            // restores.
            _before = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null;
            File.Delete(SettingsFile);
            // Refresh drops values AppSettings read before the delete, leaving defaults.
            AppSettings.Refresh();
        }

        public void Dispose()
        {
            if (_before != null) File.WriteAllText(SettingsFile, _before); else File.Delete(SettingsFile);
            if (!_hadDevCfg) File.Delete(DevCfg);
            AppSettings.Refresh();
            Directory.Delete(_tmp, true);
        }

        /// <summary>
        /// Searches all descendants and takes the first match; a missing name throws on the [0]
        /// index.
        /// </summary>
        static T Find<T>(Form f, string name) where T : Control { return (T)f.Controls.Find(name, true)[0]; }

        // The main window as the start-up dialog opens it on the device it found; with live false,
        // on a TelnoZa made for the device but not connected (the option jobs need no sweeps).
        static SAMainWnd Open(StandIn dev, bool live = true)
        {
            if (SAMainWnd.FontBold == null) SAMainWnd.loadFonts();
            // The non-live TelnoZa is built from the current AppSettings, which the constructor
            // has reset to defaults.
            TelnoZa sa = live ? DeviceFixture.Connect(dev) : new TelnoZa(null, AppSettings.SCServerAddress, AppSettings.SCServerUsername, AppSettings.SCServerPassword, COMServerType.Olimex, AppSettings.TelnetPort);
            SAMainWnd w = new SAMainWnd(sa, null);
            w.Show();
            if (live) Assert.True(Pump(() => ((SA_Display)Get(w, "_spectrumPanel")).Buffer != null), "no live display");
            return w;
        }

        // Hidden, not closed: FormClosing calls Application.Exit, which would end the test run (and
        // a disposed display's draw thread logs an error every 20 ms).
        static void Close(SAMainWnd w, StandIn dev)
        {
            // The connection is closed before the hide so no sweep reaches a hidden window, and
            // the device is disposed last.
            w.SA.close();
            w.Hide();
            Application.DoEvents();
            dev.Dispose();
        }

        // Clicks SYSTEM - OPTIONS; act works the modal window once it shows (and must close it).
        static SettingsWindow Options(SAMainWnd w, Action<SettingsWindow> act)
        {
            Exception err = null;
            SettingsWindow shown = null;
            // Ticks reach the modal SettingsWindow because the timer runs in the nested message
            // loop of ShowDialog.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Visible filters out a window that exists but is not shown yet.
                shown = Application.OpenForms.OfType<SettingsWindow>().FirstOrDefault(f => f.Visible);
                if (shown == null) return;
                // The timer is stopped before act, so a slow act or a dialog act opens does not
                // run act a second time.
                timer.Stop();
                // On failure the window is closed so ShowDialog returns, and the error is kept to
                // be thrown on this side.
                try { act(shown); } catch (Exception ex) { err = ex; shown.Close(); }
            };
            timer.Start();
            // _level2Menu[4] is the SYSTEM panel and button 0 is OPTIONS; Click returns only once
            // the modal window closes.
            Click(((Panel[])Get(w, "_level2Menu"))[4].Controls[0]);
            timer.Dispose();
            // Rethrown with the same message and the original as inner exception, so the failed
            // assertion shows in the test result.
            if (err != null) throw new Exception(err.Message, err);
            Assert.NotNull(shown);
            return shown;
        }

        static void Save(SettingsWindow d) { Find<Button>(d, "_bSave").PerformClick(); }

        static Color Pen(SAMainWnd w, string field)
        {
            object o = Get(Get(w, "_spectrumPanel"), field);
            // A drawing field is either a Pen or a SolidBrush; any other type fails the cast.
            return o is Pen ? ((Pen)o).Color : ((SolidBrush)o).Color;
        }

        [Fact]
        public void Options_ServerPortChanged_ReconnectsThere_AndSweepsResume()
        {
            OnUi(() =>
            {
                StandIn dev = DeviceFixture.StartDevice();
                StandIn other = new StandIn();
                other.Start(0);
                SAMainWnd w = Open(dev);
                // Saving a new port makes the window connect to the other device.
                Options(w, d => { Find<NumericUpDown>(d, "_nTelnetPort").Value = other.Port; Save(d); });
                Assert.Equal(other.Port, w.SA.server.port);
                // The other device receiving sweepc shows the sweeps now go to the new port.
                Assert.True(Pump(() => w.SA.IsDetected && other.Commands.Any(c => c.StartsWith("sweepc"))), "no sweep on the new port");
                Assert.NotNull(DeviceFixture.NextSweep(w.SA));
                Close(w, dev);
                other.Dispose();
            });
        }

        [Fact]
        public void Options_SerialWithNoPortFound_IsReported()
        {
            OnUi(() =>
            {
                StandIn dev = DeviceFixture.StartDevice();
                SAMainWnd w = Open(dev, false);
                Options(w, d => { Find<RadioButton>(d, "_rbSerial").Checked = true; Save(d); });
                // Saving Serial sets ActiveConnection to 0 and leaves UseServer false.
                Assert.Equal(0, AppSettings.ActiveConnection);
                Assert.False(w.SA.UseServer);
                // The machine's first port is taken; with none, the missing port is reported.
                string[] ports = System.IO.Ports.SerialPort.GetPortNames();
                // The port taken is the machine's first one, or none when GetPortNames is empty.
                Assert.Equal(ports.Length > 0 ? ports[0] : null, w.SA.Port == null ? null : w.SA.Port.PortName);
                if (ports.Length == 0)
                    Assert.True(Pump(() => w.SA.SAError != ""), "no port not reported");
                Assert.False(w.SA.IsDetected);
                Close(w, dev);
            });
        }

        [Fact]
        public void Options_QuickSave_SavesTheImageWithoutAsking()
        {
            OnUi(() =>
            {
                StandIn dev = DeviceFixture.StartDevice();
                AppSettings.LastFilePath = _tmp;
                SAMainWnd w = Open(dev, false);
                Options(w, d => { Find<CheckBox>(d, "_chQuickSave").Checked = true; Save(d); });
                // Ctrl+S goes through the protected OnKeyDown; with QuickSave on, exactly one
                // image is written to LastFilePath and no dialog blocks.
                typeof(Control).GetMethod("OnKeyDown", ALL).Invoke(w, new object[] { new KeyEventArgs(Keys.Control | Keys.S) });
                Assert.Single(Directory.GetFiles(_tmp, "SC_Image_*.jpg"));
                Close(w, dev);
            });
        }

        [Fact]
        public void Options_SavedSetting_SurvivesARestart()
        {
            OnUi(() =>
            {
                StandIn dev = DeviceFixture.StartDevice();
                SAMainWnd w = Open(dev, false);
                Options(w, d =>
                {
                    Find<CheckBox>(d, "_chSweepPosition").Checked = true;
                    Find<ComboBox>(d, "_cbColorMask").SelectedItem = "Green";
                    Save(d);
                });
                Close(w, dev);
                // Settings are written as name=value lines ending in CRLF, with a colour in
                // Color.ToString form.
                string text = File.ReadAllText(SettingsFile);
                Assert.Contains("ShowSweepPosition=True\r\n", text);
                Assert.Contains("MaskColor=Color [A=255, R=0, G=190, B=0]\r\n", text);
                // After Refresh the values come from the file, not from memory.
                AppSettings.Refresh();
                Assert.True(AppSettings.ShowSweepPosition);
                Assert.Equal(Color.FromArgb(0, 190, 0).ToArgb(), AppSettings.MaskColor.ToArgb());
                Assert.Equal(dev.Port, AppSettings.TelnetPort);
            });
        }

        [Fact]
        public void Options_Cancel_LeavesEverythingAsItWas()
        {
            OnUi(() =>
            {
                StandIn dev = DeviceFixture.StartDevice();
                SAMainWnd w = Open(dev, false);
                ComServer server = w.SA.server;
                SettingsWindow win = Options(w, d =>
                {
                    Find<RadioButton>(d, "_rbSerial").Checked = true;
                    Find<NumericUpDown>(d, "_nTelnetPort").Value = 1;
                    Find<ComboBox>(d, "_cbColorBackground").SelectedItem = "Gray";
                    Find<CheckBox>(d, "_chQuickSave").Checked = true;
                    // Cancel closes the window from inside act, so nothing is saved.
                    Find<Button>(d, "_bCancel").PerformClick();
                });
                Assert.False(win.saved);
                // Cancel writes no settings file at all.
                Assert.False(File.Exists(SettingsFile));
                Assert.Equal(1, AppSettings.ActiveConnection);
                Assert.Equal(dev.Port, AppSettings.TelnetPort);
                Assert.False(AppSettings.QuickSave);
                // The background brush keeps its default of 31,31,31; Gray was never applied.
                Assert.Equal(Color.FromArgb(31, 31, 31).ToArgb(), Pen(w, "_BGFillBrush").ToArgb());
                // The same ComServer object means no reconnect took place.
                Assert.Same(server, w.SA.server);
                Close(w, dev);
            });
        }

        // Which saved changes make the window reconnect (a new server link) and which do not.
        [Theory]
        [InlineData("_tbAddress", true)]
        [InlineData("_chQuickSave", false)]
        public void Options_ReconnectsOnlyForLinkChanges(string field, bool reconnects)
        {
            OnUi(() =>
            {
                StandIn dev = DeviceFixture.StartDevice();
                SAMainWnd w = Open(dev, false);
                ComServer server = w.SA.server;
                Options(w, d =>
                {
                    // A TextBox gets "localhost" and a CheckBox is toggled, so every field really
                    // changes before Save.
                    Control c = d.Controls.Find(field, true)[0];
                    if (c is TextBox) c.Text = "localhost";
                    if (c is CheckBox) ((CheckBox)c).Checked = !((CheckBox)c).Checked;
                    Save(d);
                });
                // A changed address brings a new ComServer, while a quick-save toggle keeps the
                // old one.
                Assert.Equal(reconnects, !ReferenceEquals(server, w.SA.server));
                Close(w, dev);
            });
        }

        [Fact]
        public void DevDlg_OpensTheLog_ShowsLogLines_AndStartsTheCapture()
        {
            // An empty file is enough to show the button; it is created only when absent, so
            // Dispose removes only this one.
            if (!_hadDevCfg) File.WriteAllText(DevCfg, "");
            OnUi(() =>
            {
                StandIn dev = DeviceFixture.StartDevice();
                SAMainWnd w = Open(dev);
                Button devButton = (Button)Get(w, "_bDevMenu");
                Assert.True(devButton.Visible);
                Click(devButton);
                DevDlg dlg = Application.OpenForms.OfType<DevDlg>().Single();
                Click(Find<Button>(dlg, "_bLog"));
                // LOG_FORM is a static set when the log opens and cleared to null when it closes.
                EventLogForm log = TelnoZa.LOG_FORM;
                Assert.NotNull(log);
                TextBox text = Find<TextBox>(log, "_tbLog");
                // The log fills from the live sweeps, so "Sweep done" appears after a short wait.
                Assert.True(Pump(() => text.Text.Contains("Sweep done")), "no log lines");

                log.Close();
                Assert.Null(TelnoZa.LOG_FORM);
                // Closing the TelnoZa leaves the device undetected, so Capture reports that
                // instead of starting.
                w.SA.close();
                Click(Find<Button>(dlg, "_bCapture"));            // not detected: its own message
                Assert.Equal("SPECTRUM COMPACT NOT DETECTED", w.SA.TemporaryMessage[0]);
                dlg.Close();
                Close(w, dev);
            });
        }

        // Old "#{name=value}*" files are read and rewritten as lines; line files are read as they are
        // (blank lines dropped, '=' kept inside a value, the first of two equal names wins).
        [Theory]
        [InlineData("#{Port=COM7}*#{SCServerPassword=a=b}*#{TelnetPort=2424}*", true)]
        [InlineData("Port = COM7\r\n\r\nSCServerPassword=a=b\r\nTelnetPort=2424\r\nPort=COM9\r\n", false)]
        public void AppSettings_ReadsBothFileFormats_AndConvertsTheOldOne(string content, bool converted)
        {
            // In the line file, "Port = COM7" is read with the spaces trimmed, and the later
            // Port=COM9 is ignored because the first name wins.
            File.WriteAllText(SettingsFile, content);
            AppSettings.Refresh();
            Assert.Equal("COM7", AppSettings.Port);
            Assert.Equal("a=b", AppSettings.SCServerPassword);
            Assert.Equal(2424, AppSettings.TelnetPort);
            // The old format is rewritten as lines, while a line file is left byte for byte, blank
            // line and duplicate included.
            Assert.Equal(converted ? "Port=COM7\r\nSCServerPassword=a=b\r\nTelnetPort=2424\r\n" : content, File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void AppSettings_Save_WritesDefaultsOnceRead()
        {
            // A Save with nothing changed returns true and writes no file.
            Assert.True(AppSettings.Save());
            Assert.False(File.Exists(SettingsFile));    // nothing changed since the load
            // Reading a default makes it part of the next save: after these two reads, Save writes
            // exactly these two lines.
            Assert.Equal(23, AppSettings.TelnetPort);
            Assert.Equal(Color.FromArgb(255, 234, 1).ToArgb(), AppSettings.TraceColor.ToArgb());
            Assert.True(AppSettings.Save());
            Assert.Equal("TelnetPort=23\r\nTraceColor=Color [A=255, R=255, G=234, B=1]\r\n", File.ReadAllText(SettingsFile));
        }

        // A colour outside AppSettings' list reads back as the default.
        [Theory]
        [InlineData(0, 190, 0, true)]
        [InlineData(1, 2, 3, false)]
        public void AppSettings_AcceptsOnlyItsColourList(int r, int g, int b, bool accepted)
        {
            // 0,190,0 is in the list (Green in the restart test); 1,2,3 is not and reads back as
            // the default 140,0,170.
            AppSettings.MaskColor = Color.FromArgb(r, g, b);
            AppSettings.Save();
            AppSettings.Refresh();
            Assert.Equal(accepted ? Color.FromArgb(r, g, b).ToArgb() : Color.FromArgb(140, 0, 170).ToArgb(), AppSettings.MaskColor.ToArgb());
        }
    }
}
