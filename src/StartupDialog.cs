/*
 * Builds the startup window that finds devices and then hands off to the main analyzer window in
 * one of several modes. On load, the known local file cache is read and a background thread probes
 * either one configured server or every COM port, updating the progress bar and both drop-downs
 * through Invoke. Detected devices, their serial ports and the file-cache entries are held in
 * shared lists that the button handlers read. Before opening the main window, each handler stops
 * detection and releases cached ports, except the port of a device chosen for realtime use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace SpectrumAnalyzerControl
{
	public partial class StartupDialog : Form
	{
		/// <summary>
		/// Kept in step with the items of _chDevice: both get an entry only for a detected device,
		/// in the same order, so the combo index selects the device.
		/// </summary>
		List<TelnoZa> _devices = new List<TelnoZa>();
		/// <summary>
		/// Every port opened while probing is listed here so releasePorts can close it later.
		/// </summary>
		List<SerialPort> _portCache = new List<SerialPort>();
		List<SC_FILE_STATUS> _fileCache = new List<SC_FILE_STATUS>();

		Thread _detectThread;
		private ToolTip _toolTip;

		public StartupDialog()
		{
			StartPosition = FormStartPosition.CenterScreen;
			SAMainWnd.loadFonts();

			InitializeComponent();

			// A maximum of 10 with the value set to 10 at the end of the constructor leaves the
			// bar full once the buttons exist.
			_pbMain.Maximum = 10;

			// The button index sets the x position and the order in _buttonPanel.Controls, and
			// setTooltipText depends on that order.
			Control btn = createSimpleButton("ReDetect", 0, false, detectDevices, "Detect", 11, false);
			_buttonPanel.Controls.Add(btn);
			btn = createSimpleButton("Start\nRealtime", 1, false, openMainWnd, "START_MAIN", 11, false);
			_buttonPanel.Controls.Add(btn);

			btn = createSimpleButton("Import\nLocal\nNew", 2, false, openMainWndViewer, "START_MAIN_Viewer", 11, false);
			_buttonPanel.Controls.Add(btn);
			btn = createSimpleButton("Import\nLocal\nAll", 3, false, openMainWndViewerAll, "START_MAIN_Viewer", 11, false);
			_buttonPanel.Controls.Add(btn);

			btn = createSimpleButton("Import\nFiles", 4, false, openMainWndViewerFiles, "START_MAIN_Files", 11, false);
			_buttonPanel.Controls.Add(btn);

			btn = createSimpleButton("Convert\nFiles", 5, false, openMainWndViewerSave, "START_MAIN_Save", 11, false);
			_buttonPanel.Controls.Add(btn);

			btn = createSimpleButton("Exit", 6, false, exitApp, "Exit", 11, false);
			_buttonPanel.Controls.Add(btn);

			_pbMain.Value = 10;

			setTooltipText();
		}

		private void StartupDialog_Load(object sender, EventArgs e)
		{
			// The cache is loaded before detection starts so the probe can match a device to an
			// existing entry instead of adding a duplicate.
			_fileCache.AddRange(SC_FILE_STATUS.getLocalCache().ToArray());
			if (_chLocalDevices.Items.Count > 0)
			{
				_chLocalDevices.Enabled = true;
			}

			_detectThread = new Thread(detectDevicesProcess);
			// As a background thread, it does not keep the process alive if the window closes
			// mid-probe.
			_detectThread.IsBackground = true;
			_detectThread.Start();
		}

		private void StartupDialog_FormClosing(object sender, FormClosingEventArgs e)
		{
			releasePorts(true);
		}

		private void setTooltipText()
		{
			_toolTip = new ToolTip();
			_toolTip.AutoPopDelay = 5000;
			_toolTip.InitialDelay = 500;
			_toolTip.ReshowDelay = 500;

			// Indexes 0 to 6 refer to the buttons in the order the constructor added them.
			_toolTip.SetToolTip(_buttonPanel.Controls[0], "Re-Scan ports to detect any connected devices");
			_toolTip.SetToolTip(_buttonPanel.Controls[1], "Start " + AppRes.AppName + " in realtime mode with selected device");
			_toolTip.SetToolTip(_buttonPanel.Controls[2], "Start " + AppRes.AppName + " with new files imported from local cache, for selected device");
			_toolTip.SetToolTip(_buttonPanel.Controls[3], "Start " + AppRes.AppName + " with all files imported from local cahce, for selected device");
			_toolTip.SetToolTip(_buttonPanel.Controls[4], "Select files to import and start " + AppRes.AppName);
			_toolTip.SetToolTip(_buttonPanel.Controls[5], "Select files to import and save as csv while starting " + AppRes.AppName);
			_toolTip.SetToolTip(_buttonPanel.Controls[6], "Exit Application");
		}

		#region createButton(s)
		private SA_Button createSimpleButton(string text, int index, bool toggleable, EventHandler handler, string tag, float fontSize, bool deselect)
		{
			SA_Button btn = new SA_Button();
			btn.BackgroundHover = Properties.Resources.btn_empty_hover;
			btn.BackgroundIdle = Properties.Resources.btn_empty_idle;
			btn.BackgroundPressed = Properties.Resources.btn_empty_down;
			btn.BackgroundSelected = Properties.Resources.btn_empty_selected;
			btn.DeselectAllowed = deselect;
			btn.Font = new System.Drawing.Font(SAMainWnd.FontSemiBold, fontSize, GraphicsUnit.Point);
			btn.Tag = tag;
			// Simple buttons sit side by side, so index 2 lands at x = 2 × button width.
			btn.Location = new Point(index * btn.Width, 0);
			btn.Togglable = toggleable;
			btn.Text = text;
			btn.Click += handler;
			return btn;
		}

		private SA_Button createIconButton(int index, bool toggleable, EventHandler handler, string tag, Image iconIdle, Image iconSelected, bool deselect)
		{
			SA_Button btn = new SA_Button();
			btn.BackgroundHover = Properties.Resources.btn_empty_hover;
			btn.BackgroundIdle = Properties.Resources.btn_empty_idle;
			btn.BackgroundPressed = Properties.Resources.btn_empty_down;
			btn.BackgroundSelected = Properties.Resources.btn_empty_selected;
			btn.IdleIcon = iconIdle;
			btn.SelectedIcon = iconSelected;
			btn.DeselectAllowed = deselect;
			btn.Tag = tag;
			// Icon buttons stack vertically instead, by button height.
			btn.Location = new Point(0, index * btn.Height);
			btn.Togglable = toggleable;
			btn.Click += handler;
			return btn;
		}
		#endregion

		/// <summary>
		/// Runs the update on the UI thread because it is called from the detection thread, and
		/// starting from 0 restarts the bar; Invoke exceptions are ignored.
		/// </summary>
		void setMaxProgress(int val)
		{
			if (_pbMain != null)
			{
				try
				{
					this.Invoke(new MethodInvoker(() =>
						{
							_pbMain.Maximum = val;
							_pbMain.Value = 0;
						}));
				}
				catch { }
			}
		}

		/// <summary>
		/// Each call adds 10, so each step of detection counts for 10 units of the maximum.
		/// </summary>
		void addProgress()
		{
			if (_pbMain != null)
			{
				try
				{
					this.Invoke(new MethodInvoker(() => _pbMain.Value += 10));
				}
				catch { }
			}
		}

		void detectDevices(object sender, EventArgs e)
		{
			// A click while a probe is still running is ignored, so two threads never fill the
			// shared lists at once.
			if (_detectThread != null && _detectThread.IsAlive)
				return;

			_chDevice.Items.Clear();
			_chLocalDevices.Items.Clear();

			_chDevice.Enabled = _chLocalDevices.Enabled = false;
			releasePorts(true);

			// A new list, not Clear, is assigned here; the old devices' server connections were
			// already closed by releasePorts(true).
			_devices = new List<TelnoZa>();

			_detectThread = new Thread(detectDevicesProcess);
			_detectThread.IsBackground = true;
			_detectThread.Start();
		}

		void releasePorts(bool closeServerConnection)
		{
			foreach (SerialPort p in _portCache)
			{
				try{ p.Close(); }catch{}
				try { p.Dispose();} catch {}
			}
			// The list is replaced so later probes start from an empty cache.
			_portCache = null;
			_portCache = new List<SerialPort>();

			// With false, server connections stay open, which openMainWnd needs for the device it
			// keeps.
			if (closeServerConnection)
			{
				foreach (TelnoZa d in _devices)
				{
					if (d.UseServer && d.server != null)
						d.close();
				}
			}
		}

		public static string getDisplayString(string s)
		{
			// A null field shows as "???" in device descriptions.
			return s != null ? s : "???";
		}
		
		void detectDevicesProcess()
		{
			releasePorts(true);

			// Setting 1 selects a single network device, and anything else scans local COM ports.
			if (SimpleSettings.AppSettings.ActiveConnection == 1)
			{
				// Two addProgress calls of 10 fill this maximum of 20 exactly.
				setMaxProgress(20);
				addProgress();

				TelnoZa dev = new TelnoZa(null,
					SimpleSettings.AppSettings.SCServerAddress,
					SimpleSettings.AppSettings.SCServerUsername,
						SimpleSettings.AppSettings.SCServerPassword, (COMServerType)Enum.Parse(typeof(COMServerType), SimpleSettings.AppSettings.RemoteServerType),
						SimpleSettings.AppSettings.TelnetPort);

				dev.openDetect();
				if (dev.IsDetected)
				{
					_devices.Add(dev);
					string desc = (AppRes.DevicePreffix + " Server @ "
						+ SimpleSettings.AppSettings.SCServerAddress
						+ " : " + getDisplayString(dev.ProductCode) + " "
						+ getDisplayString((dev.SerialNumber)));
			
						try
					{
						this.Invoke(new MethodInvoker(() => _chDevice.Items.Add(desc))); }
					catch { }
				}
				addProgress();
			}
			else
			{
				string[] list = System.IO.Ports.SerialPort.GetPortNames();
				TelnoZa.log("COM Ports found : " + String.Join(",", list), false);
				// Each port gets exactly three addProgress calls: one at the start, one from
				// whichever branch runs, one at the end. With 2 ports the maximum is 60, reached
				// after 6 calls.
				setMaxProgress(list.Length * 3 * 10);

				foreach (string port in list)
				{
					addProgress();

					TelnoZa dev = new TelnoZa(port, null, null, null, COMServerType.Olimex, 23);
					_portCache.Add(dev.Port);
					try
					{
						dev.openDetect();
					}
					catch { }
					if (dev.IsDetected)
					{
						_devices.Add(dev);
						string desc = (AppRes.DevicePreffix + " @ " + port
							+ " (" + getDisplayString(dev.Drive) + ") : "
							+ getDisplayString((dev.ProductCode))
							+ " " + getDisplayString((dev.SerialNumber)));

						if (dev.ProductCode != null && dev.SerialNumber != null)
						{
							addProgress();

							Thread.Sleep(2000);
							SC_FILE_STATUS status = null;
							foreach (SC_FILE_STATUS fs in _fileCache)
							{
								// A device matches a cache entry when both product code and serial
								// number are equal; the entry's drive is updated to the one just
								// detected.
								if (fs.Product == dev.ProductCode && fs.Sernum == dev.SerialNumber)
								{
									status = fs;
									status.Drive = dev.Drive;
									break;
								}
							}
							// A new cache entry needs a known drive as well, so a device without
							// one is synced only if it was already cached.
							if (status == null && dev.ProductCode != null && dev.SerialNumber != null && dev.Drive != null)
							{
								status = new SC_FILE_STATUS(dev.ProductCode, dev.SerialNumber, dev.Drive);
								_fileCache.Add(status);
							}
							if (status != null)
							{
								try
								{
									status.sync();
								}
								catch (Exception ex)
								{
									// A failed sync is logged and detection goes on to the next
									// port.
									TelnoZa.log("Failed to sync spectrum files. Error : " + ex.Message, false);
								}
							}
						}
						else
						{
							addProgress();
						}
						try {
							this.Invoke(new MethodInvoker(() => _chDevice.Items.Add(desc))); }
						catch { }
					}
					else
					{
						addProgress();
					}
					addProgress();
				}
			}
			try
			{
				this.Invoke(new MethodInvoker(() =>
					{
						_chLocalDevices.Items.Clear();
						// The local list shows every cache entry, loaded or created during the
						// probe, using each entry's ToString as its text.
						_chLocalDevices.Items.AddRange(_fileCache.ToArray());
						_chLocalDevices.Enabled = _fileCache.Count > 0;
						if (_fileCache.Count > 0)
							_chLocalDevices.SelectedIndex = 0;
					}));

				this.Invoke(new MethodInvoker(() =>
					{
						_chDevice.Enabled = _devices.Count > 0;
						// Selecting index 0 fires _chDevice_SelectedIndexChanged, which moves the
						// cache list to the matching entry.
						_chDevice.SelectedIndex = _devices.Count > 0 ? 0 : -1;
					}));
			}
			catch { }
		}

		void openMainWnd(object sender, EventArgs e)
		{
			// With no device selected, the main window opens with empty arguments after stopping
			// detection and releasing everything.
			if (_chDevice.SelectedIndex == -1)
			{
				if (_detectThread != null && _detectThread.IsAlive)
				{
					_detectThread.Abort();
				}
				releasePorts(true);
				Form main = new SAMainWnd("", "");
				main.Show();
			}
			else
			{
				// Removing the selected port from the cache first keeps releasePorts from closing
				// it; false also leaves server connections open.
				_portCache.Remove(_devices[_chDevice.SelectedIndex].Port);
				releasePorts(false);

				Form main = new SAMainWnd(_devices[_chDevice.SelectedIndex], null);

				// The main window is built before the port is opened and realtime started, and a
				// server-based device has no serial port to open.
				if (!_devices[_chDevice.SelectedIndex].UseServer)
					_devices[_chDevice.SelectedIndex].Port.Open();
				_devices[_chDevice.SelectedIndex].startSCRealtimeThread();
				_devices[_chDevice.SelectedIndex].reset(true, true);

				main.Show();
			}
			// The dialog is hidden, not closed, so FormClosing does not run releasePorts(true) and
			// close the chosen device's server connection.
			this.Visible = false;
		}

		void openMainWndViewer(object sender, EventArgs e)
		{
			Form main = null;
			if(_chLocalDevices.SelectedIndex != -1)
			{
				SC_FILE_STATUS stat = (SC_FILE_STATUS)_chLocalDevices.SelectedItem;
				// Only files recorded as new in this session are used; with none, an error is
				// shown and the dialog stays.
				if (stat.NewFiles.Count > 0)
				{
					try { _detectThread.Abort(); } catch { }
					releasePorts(true);
					main = new SAMainWnd(stat.getFileString(stat.NewFiles.ToArray()), "");
				}
				else
				{
					MessageBox.Show("No new files were imported from selected device during this session. To view existing curve files please use \"Import All\".", "New Curve Files Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}
			// If no cache entry is selected, main stays null and the click does nothing.
			if (main != null)
			{
				main.Show();
				this.Visible = false;
			}
		}

		void openMainWndViewerAll(object sender, EventArgs e)
		{
			Form main = null;
			if (_chLocalDevices.SelectedIndex != -1)
			{
				SC_FILE_STATUS stat = (SC_FILE_STATUS)_chLocalDevices.SelectedItem;
				// Uses every local file of the selected entry, not only new ones.
				if (stat.AllFiles.Count > 0)
				{
					try { _detectThread.Abort(); }
					catch { }
					releasePorts(true);

					main = new SAMainWnd(stat.getFileString(stat.AllFiles.ToArray()), "");
				}
				else
				{
					MessageBox.Show("No local files found for selected device.", "Curve Files Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}

			if (main != null)
			{
				main.Show();
				this.Visible = false;
			}
		}

		void openMainWndViewerFiles(object sender, EventArgs e)
		{
			try
			{
				_detectThread.Abort();
			}
			catch { }
			// Detection is stopped and ports released before the file dialog opens, so cancelling
			// still leaves both stopped.
			releasePorts(true);

			OpenFileDialog ofd = new OpenFileDialog();
			ofd.InitialDirectory = SimpleSettings.AppSettings.LastImportDir;
			ofd.Multiselect = true;
			ofd.Filter = AppRes.DeviceName + " Curve(*.scc)|*.scc|" + AppRes.DeviceName + " Curve Recording(*.rsc)|*.rsc";
			string rawfilename = "";
			if (ofd.ShowDialog() == DialogResult.OK)
			{
				if (ofd.FileNames.Length > 0)
				{
					foreach (string f in ofd.FileNames)
					{
						// Each path is wrapped in quotes with no separator, so a.scc and b.rsc
						// become "a.scc""b.rsc".
						rawfilename += ("\"" + f + "\"");
					}
				}
				else
				{
					return;
				}
			}
			else
			{
				return;
			}
			Form main = new SAMainWnd(rawfilename, "");
			main.Show();
			this.Visible = false;
		}

		void openMainWndViewerSave(object sender, EventArgs e)
		{
			try
			{
				_detectThread.Abort();
			}
			catch { }
			releasePorts(true);

			OpenFileDialog ofd = new OpenFileDialog();
			ofd.InitialDirectory = SimpleSettings.AppSettings.LastImportDir;
			ofd.Multiselect = true;
			ofd.Filter = AppRes.DeviceName + " Curve(*.scc)|*.scc|" + AppRes.DeviceName + " Curve Recording(*.rsc)|*.rsc";
			string rawfilename = "";
			if (ofd.ShowDialog() == DialogResult.OK)
			{
				if (ofd.FileNames.Length > 0)
				{
					foreach (string f in ofd.FileNames)
					{
						rawfilename += ("\"" + f + "\"");
					}
				}
				else
				{
					return;
				}
			}
			else
			{
				return;
			}

			// The second argument is ".scc" if any chosen path contains ".scc" in any case,
			// otherwise ".rsc"; a mixed selection gives ".scc".
			Form main = new SAMainWnd(rawfilename, rawfilename.ToLower().Contains(".scc") ? ".scc" : ".rsc");
			main.Show();
			this.Visible = false;
		}

		void exitApp(object sender, EventArgs e)
		{
			Close();
		}

		private void _chDevice_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Takes the last space-separated word of the description, the serial number or "???",
			// so "... : ABC 12345" gives "12345".
			string s = _chDevice.SelectedItem.ToString().Split(' ')[_chDevice.SelectedItem.ToString().Split(' ').Length - 1];
			foreach (object o in _chLocalDevices.Items)
			{
				// The first cache entry whose text contains that word is selected; if none
				// contains it, the selection stays as it was.
				if (o.ToString().Contains(s))
				{
					_chLocalDevices.SelectedItem = o;
					break;
				}
			}
		}
	}
}
