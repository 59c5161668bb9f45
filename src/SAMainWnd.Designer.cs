using System;
using System.Windows.Forms;
using System.Resources;
using System.IO;

namespace SpectrumAnalyzerControl
{
    public partial class SAMainWnd : Form
    {
        #region events
        private void deselectLevel2MenuControls()
        {
            foreach (Panel p in _level2Menu)
            {
                foreach (SA_Button btn in p.Controls)
                {
                    btn.setSelected(false);
                }
            }

            if (SA.SignID == 0)//disable Signal ID
            {
                ((SA_Button)_level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID]).setSelected(false, true);
                _spectrumPanel.SignalIDbool = false;
            }
            else//enable Signal ID
            {
                ((SA_Button)_level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID]).setSelected(true, true);
                _spectrumPanel.SignalIDbool = true;
            }
        }

        private void disableHoldMode()
        {
            SA.HoldMode = ValueHoldMode.None;

            foreach (SA_Button btn in _level3Menu[TRACE_ID][HOLD_ID].Controls)
            {
                btn.setSelected(false);
            }

        }

        private void disableAveraging()
        {
            SA.SampleCount = 1;
            foreach (SA_Button btn in _level3Menu[TRACE_ID][AVG_ID].Controls)
            {
                btn.setSelected(false);
            }
        }

        private void selectMask()
        {
            ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID]).setSelected(false);
            ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID]).setSelected(false);
            MaskEditor maskEditor = new MaskEditor(SA.RefLine, SA);
            maskEditor.StartPosition = FormStartPosition.Manual;
            maskEditor.Show();
        }

        private void level_1_settings_click(object sender, EventArgs e)
        {
            int menuIndex = pMainMenu.Controls.IndexOf((Control)sender);
            hideLevel3Menu();
            deselectLevel2MenuControls();
            _spectrumPanel.PropertyInEdit = SAProperty.None;
            setUnitButtons(true);

            for (int i = 0; i < pMainMenu.Controls.Count; i++)
            {
                if (i == menuIndex)
                {
                    if (_level2Menu[i] != null)
                    {
                        if (menuIndex == MARKER_ID)
                        {
                            _level2Menu[i].Visible = (((SA_Button)pMainMenu.Controls[i]).IsSelected) ? false : true;

                            for (int j = 0; j < _level2Menu[MARKER_ID].Controls.Count; j++)
                            {
                                if (((SA_Button)_level3Menu[MARKER_ID][j].Controls[3]).IsSelected)
                                {
                                    ((SA_Button)_level3Menu[MARKER_ID][j].Controls[_spectrumPanel.Markers[j].Type == Marker.MAX ? 0 : _spectrumPanel.Markers[j].Type == Marker.MIN ? 1 : _spectrumPanel.Markers[j].Type == Marker.FREQ ? 2 : 3]).setSelected(true);
                                }
                            }
                        }
                        else
                        {
                            _level2Menu[i].Visible = (((SA_Button)pMainMenu.Controls[i]).IsSelected) ? false : true;
                        }

                        if (menuIndex == SYSTEM_ID)
                        {
                            _level2Menu[SYSTEM_ID].Controls[REF_ID].Visible = true;
                        }

                        if (menuIndex == TRACE_ID)
                        {
                            _level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID].Visible = true;
                        }
                    }
                }
                else
                {
                    ((SA_Button)pMainMenu.Controls[i]).setSelected(false);
                    if (_level2Menu[i] != null) _level2Menu[i].Visible = false;
                }
            }

            if (menuIndex == TOOLS_ID)
            {
                ((SA_Button)_level2Menu[TOOLS_ID].Controls[OVERLAY_ID]).setSelected(SA.Overlay != null);
                _level2Menu[TOOLS_ID].Controls[PIB_ID].Enabled = SA.Overlay == null;
            }

            setValueInput(false);
            manageResize();
        }

        private void level_2_settings_click(object sender, EventArgs e)
        {
            int menuIndex = Array.IndexOf(_level2Menu, ((SA_Button)sender).Parent);
            int controlIndex = ((SA_Button)sender).Parent.Controls.IndexOf((Control)sender);
            _spectrumPanel.PropertyInEdit = SAProperty.None;
            setValueInput(false);
            setUnitButtons(true);

            if (((SA_Button)sender).Togglable)
            {
                hideLevel3Menu();

                for (int i = 0; i < ((SA_Button)sender).Parent.Controls.Count; i++)
                {
                    if (i == controlIndex)
                    {
                        if (_level3Menu[menuIndex] != null)
                        {
                            if (_level3Menu[menuIndex][controlIndex] != null)
                            {
                                _level3Menu[menuIndex][controlIndex].Visible = (((SA_Button)sender).IsSelected) ? false : true;
                            }
                        }

                        if (!((SA_Button)sender).IsSelected)
                        {
                            if (((SA_Button)sender).Tag != null && ((SA_Button)sender).Tag.ToString() != "RBW"
                                                                && ((SA_Button)sender).Tag.ToString() != "VBW"
                                                                && ((SA_Button)sender).Tag.ToString() != "Gain"
                                                                && ((SA_Button)sender).Tag.ToString() != TAG_DISABLE_AUTO_DESELECT)
                            {
                                _spectrumPanel.PropertyInEdit = (SAProperty)Enum.Parse(typeof(SAProperty), ((SA_Button)sender).Tag.ToString());
                                setValueInput(true);
                            }
                        }

                        if (controlIndex == 5)
                        {
                            setUnitButtons(true);
                            setValueInput(false);

                            if (((SA_Button)sender).Equals(((SA_Button)_level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID])))
                            {
                                if (SA.SignID == 0)
                                {
                                    SA.SignID = 1;
                                    _spectrumPanel.SignalIDbool = true;
                                }
                                else
                                {
                                    SA.SignID = 0;
                                    _spectrumPanel.SignalIDbool = false;
                                }
                            }
                            manageResize();
                        }
                    }
                    else
                    {
                        if (((SA_Button)_level2Menu[menuIndex].Controls[i]).DeselectAllowed)
                        {
                            if (((SA_Button)_level2Menu[menuIndex].Controls[i]).Tag == null)
                            {
                                ((SA_Button)_level2Menu[menuIndex].Controls[i]).setSelected(false);
                            }
                            else if (((SA_Button)_level2Menu[menuIndex].Controls[i]).Tag.ToString() != TAG_DISABLE_AUTO_DESELECT)
                            {
                                ((SA_Button)_level2Menu[menuIndex].Controls[i]).setSelected(false);
                            }
                        }
                    }
                }

                if (SA.SignID == 0)//disable Signal ID
                {
                    ((SA_Button)_level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID]).setSelected(false, true);
                    _spectrumPanel.SignalIDbool = false;
                }
                else//enable Signal ID
                {
                    ((SA_Button)_level2Menu[TRACE_ID].Controls[SIGNAL_ID_ID]).setSelected(true, true);
                    _spectrumPanel.SignalIDbool = true;
                }
            }

            if (menuIndex == MARKER_ID)//MARKER
            {
                if (!((SA_Button)sender).IsSelected)
                {
                    _spectrumPanel.PropertyInEdit = (SAProperty)(1 + controlIndex);
                    if (_spectrumPanel.Markers[controlIndex].Type == Marker.FREQ)
                    {
                        btn_change_sign.Visible = _spectrumPanel.Markers[controlIndex].Delta;
                        setValueInput(true);
                    }
                    if (controlIndex > 0)
                    {
                        ((SA_Button)_level3Menu[MARKER_ID][controlIndex].Controls[3]).setSelected(_spectrumPanel.Markers[controlIndex].Delta);
                    }
                }
            }

            manageResize();

            if (menuIndex == TOOLS_ID)//TOOLS
            {
                if (controlIndex == PIB_ID)
                {
                    if (_spectrumPanel.PM)
                    {
                        if (_spectrumPanel.PM_Mode == 0)
                        {
                            _spectrumPanel.PropertyInEdit = SAProperty.PMBW;
                            ((SA_Button)_level3Menu[TOOLS_ID][PIB_ID].Controls[2]).setSelected(true);
                        }
                        else
                        {
                            _spectrumPanel.PropertyInEdit = SAProperty.PMFreq;
                            ((SA_Button)_level3Menu[TOOLS_ID][PIB_ID].Controls[3]).setSelected(true);
                        }
                        ((SA_Button)_level2Menu[TOOLS_ID].Controls[OVERLAY_ID]).setSelected(false);
                        setValueInput(true);
                        manageResize();
                        return;
                    }
                }
                else if (controlIndex == OVERLAY_ID)
                {
                    if ((SA.ImportedMode && SA.TotalImportCount > 1) || !SA.ImportedMode)
                    {
                        if (!((SA_Button)sender).IsSelected)
                        {
                            SA.calculateOverlay(SCCCompilerType.Overlay);
                            _spectrumPanel.PM = false;
                            ((SA_Button)_level3Menu[TOOLS_ID][PIB_ID].Controls[0]).setSelected(false);
                        }
                        else
                        {
                            SA.Overlay = null;
                        }
                    }
                    else
                    {
                        SA.Overlay = null;
                        ((SA_Button)sender).setSelected(true);
                    }
                    _level2Menu[TOOLS_ID].Controls[PIB_ID].Enabled = SA.Overlay == null;
                    return;
                }
                else if (controlIndex == REF_LINE_MENU_ID)
                {
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_LINE_LEVEL_ID]).setSelected(false);
                    ((SA_Button)_level3Menu[TOOLS_ID][REF_LINE_MENU_ID].Controls[REF_CENTER_ID]).setSelected(false);
                    return;
                }
            }
            else if (menuIndex == SYSTEM_ID)//SYSTEM
            {
                if (controlIndex != LEVEL_SETTINGS_ID && controlIndex != REF_ID)
                {
                    hideLevel3Menu();
                    ((SA_Button)_level2Menu[SYSTEM_ID].Controls[LEVEL_SETTINGS_ID]).setSelected(false);
                    ((SA_Button)_level2Menu[SYSTEM_ID].Controls[REF_ID]).setSelected(false);
                    manageResize();
                }

                for (int i = 0; i < _level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls.Count; i++)
                {
                    ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[i]).setSelected(false);
                    if (i == LNA_ID && SA.Lna == 1) ((SA_Button)_level3Menu[SYSTEM_ID][LEVEL_SETTINGS_ID].Controls[LNA_ID]).setSelected(true, true);
                }

                if (controlIndex == OPTIONS_ID)
                {
                    SettingsWindow setWin = new SettingsWindow(_spectrumPanel, SA.Version);
                    setWin.ShowDialog();
                    setWin.Dispose();

                    if (setWin.saved && !SA.ImportedMode)
                    {
                        bool restartSA = false;

                        if (SA.UseServer && SimpleSettings.AppSettings.ActiveConnection != 1)
                        {
                            restartSA = true;
                        }
                        else if (!SA.UseServer && SA.Port == null)
                        {
                            restartSA = true;
                        }
                        else if (SA.server == null && SimpleSettings.AppSettings.ActiveConnection == 1)
                        {
                            restartSA = true;
                        }
                        else if (SA.Port == null && SimpleSettings.AppSettings.ActiveConnection == 0)
                        {
                            restartSA = true;
                        }
                        else
                        {
                            if (SA.UseServer && (SA.server.ipAddress != SimpleSettings.AppSettings.SCServerAddress ||
                                                SA.server.user != SimpleSettings.AppSettings.SCServerUsername ||
                                                SA.server.password != SimpleSettings.AppSettings.SCServerPassword ||
                                                SA.server.port != SimpleSettings.AppSettings.TelnetPort))
                            {
                                restartSA = true;
                            }
                            else if (SA.Port != null && SA.Port.PortName != SimpleSettings.AppSettings.Port &&
                                     !SimpleSettings.AppSettings.AutoDetect)
                            {
                                restartSA = true;
                            }
                        }


                        if (restartSA || SA.AutoDetect != SimpleSettings.AppSettings.AutoDetect)
                        {
                            try
                            {
                                SA.close();
                                if (SimpleSettings.AppSettings.ActiveConnection == 0)
                                {
                                    SA.server = null;
                                    SA.setPort(initPorts());
                                }
                                else if (SimpleSettings.AppSettings.ActiveConnection == 1)
                                {
                                    SA.Port = null;
                                    SA.server = new ComServer(SimpleSettings.AppSettings.SCServerAddress,
                                                                SA,
                                                                SimpleSettings.AppSettings.SCServerUsername,
                                                                SimpleSettings.AppSettings.SCServerPassword,
                                                                (COMServerType)Enum.Parse(typeof(COMServerType), SimpleSettings.AppSettings.RemoteServerType),
                                                                SimpleSettings.AppSettings.TelnetPort);
                                }
                                SA.AutoDetect = SimpleSettings.AppSettings.AutoDetect;
                                SA.open();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Failed to reconnect " + AppRes.DeviceName + "! Error = " + ex.Message, "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            setDefaultGuiState();
                            _spectrumPanel.resetMarkers(_markerCount);
                        }
                    }
                }
                else if (controlIndex == PRESET_ID)
                {
                    DialogResult mOut = MessageBox.Show("Do you really want to return to the default sweep settings?",
                                                        AppRes.DeviceName + " RESET",
                                                        MessageBoxButtons.YesNo,
                                                        MessageBoxIcon.Question);
                    if (mOut == DialogResult.Yes) resetSA(true);
                    return;
                }
                else if (controlIndex == UPDATEFW_ID)
                {
                    if (SA.IsDetected && !SA.ImportedMode)
                    {
                        if (SA.Drive == null)
                        {
                            DialogResult mOut = MessageBox.Show("Please copy firmware file to - " + AppRes.DeviceName + "'s \"\\\\FIRMWARE\" directory and then press OK to proceed with firmware upgrade. Press Cancel if you want to abort firmware upgrade process.", AppRes.DeviceName + " Firmware Upgrade", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
                            if (mOut == DialogResult.Cancel) return;
                        }
                        else
                        {
                            DialogResult mOut = MessageBox.Show("Do you want to upload new firmware file to " + AppRes.DeviceName + " device?\r\n (Press NO if desired firmware files already exists in " + AppRes.DeviceName + "'s \"\\\\FIRMWARE\" directory)", "Firmware File Upload", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

                            if (mOut == DialogResult.Yes)
                            {
                                OpenFileDialog inDialog = new OpenFileDialog();
                                inDialog.Filter = AppRes.DeviceName + " Firmware(*.fw)|*.fw";
                                if (inDialog.ShowDialog() == DialogResult.OK)
                                {
                                    try
                                    {
                                        if (!Directory.Exists(SA.Drive + "FIRMWARE"))
                                        {
                                            Directory.CreateDirectory(SA.Drive + "FIRMWARE");
                                        }
                                        File.Copy(inDialog.FileName, SA.Drive + "FIRMWARE\\" + new FileInfo(inDialog.FileName).Name, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("Failed to copy firmware file! Error = " + ex.Message, AppRes.DeviceName + " Firmware Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        return;
                                    }
                                }
                            }
                            else if (mOut != DialogResult.No)
                            {
                                return;
                            }
                        }

                        SA.SweepMode = SweepMode.Stop;
                        System.Threading.Thread.Sleep(1000);
                        SA.SAError = "FIRMWARE UPGRADE IN PROGRESS";

                        System.Collections.Generic.List<string> fw = SA.getFwFiles();
                        if (fw.Count > 0)
                        {
                            FWUpgradeDialog fwDialog = new FWUpgradeDialog(fw, SA);
                            fwDialog.StartPosition = FormStartPosition.CenterParent;
                            fwDialog.ShowDialog();
                        }
                    }
                    else
                    {
                        MessageBox.Show(AppRes.DeviceName + " device not connected!\r\nPlease connect " + AppRes.DeviceName + " device and try again, to run upgrade process.", "Firmware Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }
                else if (controlIndex == REALTIME_ID)//REAL TIME MODE
                {
                    resetSA(false);
                }
            }
        }

        private void rbw_settings_click(object sender, EventArgs e)
        {
            int rbwIndex = ((SA_Button)sender).Parent.Controls.IndexOf((Control)sender);
            Console.WriteLine(((SA_Button)sender).Parent.Controls.Count);
            ((SA_Button)_level2Menu[FREQ_ID].Controls[RBW_ID]).setSelected(true, true);

            for (int i = 0; i < ((SA_Button)sender).Parent.Controls.Count; i++)
            {
                if (i == rbwIndex)
                {
                    if (rbwIndex == RBW10)
                    {
                        if (SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString() && Convert.ToInt32(SA.parameters[SAParam.MinFrequency]) >= 10000 && Convert.ToInt32(SA.parameters[SAParam.MaxFrequency]) <= 30000000))
                        {
                            SA.ResolutionBandwidth = 10;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = ((SA.CurrentDevice == SC_Device.SC_0_3_3 || SA.CurrentDevice == SC_Device.None) ? 50 : 100) * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 1;
                        }
                        else
                        {
                            SA.ResolutionBandwidth = 300;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = 100 * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 30;
                            if (SA.SignID == 1) SA.SignID = 0;
                            SA.TemporaryMessage = new object[] { "RBW value not supported with this device! ", 2000 };
                        }
                    }
                    else if (rbwIndex == RBW30)
                    {
                        if (SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString() && (SA.CurrentDevice == SC_Device.SC_2_8_V2 || SA.CurrentDevice == SC_Device.SC_0_01_3_V2)))
                        {
                            if (SA.CurrentDevice == SC_Device.SC_2_8_V2) _level2Menu[SYSTEM_ID].Controls[REF_ID].Enabled = true;

                            SA.ResolutionBandwidth = 30;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = 50 * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 3;
                        }
                        else
                        {
                            SA.ResolutionBandwidth = 300;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = 100 * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 30;
                            if (SA.SignID == 1) SA.SignID = 0;
                            SA.TemporaryMessage = new object[] { "RBW value not supported with this device! ", 2000 };
                        }
                    }
                    else if (rbwIndex == RBW100)
                    {
                        if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
                        {
                            if (SA.CurrentDevice == SC_Device.SC_2_8_V2) _level2Menu[SYSTEM_ID].Controls[REF_ID].Enabled = true;

                            SA.ResolutionBandwidth = 100;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = ((SA.CurrentDevice == SC_Device.SC_6_20_V2 || SA.CurrentDevice == SC_Device.SC_2_8_V2) ? 50 : ((SA.CurrentDevice == SC_Device.SC_24_40_V2) ? 50 : (SA.CurrentDevice == SC_Device.SC_24_43_V2 ? 50 : (SA.CurrentDevice == SC_Device.SC_0_3_3 ? 50 : 100)))) * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 10;
                            if (SA.SignID == 1) SA.SignID = 0;
                        }
                        else
                        {
                            SA.ResolutionBandwidth = 100;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = 100 * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 10;
                            SA.TemporaryMessage = new object[] { "RBW value not supported with this device! ", 2000 };
                        }
                    }
                    else if (rbwIndex == RBW300)
                    {
                        if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
                        {
                            if (SA.CurrentDevice == SC_Device.SC_2_8_V2)
                            {
                                SA.Gain = 0;
                                refButtonState();
                                _level2Menu[SYSTEM_ID].Controls[REF_ID].Enabled = false;
                            }
                            SA.ResolutionBandwidth = 300;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = ((SA.CurrentDevice == SC_Device.SC_0_3_3 || SA.CurrentDevice == SC_Device.SC_2_8_V2 || SA.CurrentDevice == SC_Device.SC_6_20_V2 || SA.CurrentDevice == SC_Device.SC_24_40_V2 || SA.CurrentDevice == SC_Device.SC_24_43_V2) ? 50 : 100) * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 30;
                            if (SA.SignID == 1) SA.SignID = 0;
                        }
                        else
                        {
                            SA.ResolutionBandwidth = 300;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = 100 * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 30;
                            SA.TemporaryMessage = new object[] { "RBW value not supported with this device! ", 2000 };
                        }
                    }
                    else if (rbwIndex == RBW1000)
                    {
                        if (SA.Family == SpectrumFamily.Sub3.ToString() || SA.Family == SpectrumFamily.V2.ToString())
                        {
                            if (SA.CurrentDevice == SC_Device.SC_2_8_V2)
                            {
                                SA.Gain = 0;
                                refButtonState();
                                _level2Menu[SYSTEM_ID].Controls[REF_ID].Enabled = false;
                            }
                            SA.ResolutionBandwidth = 1000;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = ((SA.Family == SpectrumFamily.Sub3.ToString() || (SA.Family == SpectrumFamily.V2.ToString() && SA.CurrentDevice == SC_Device.SC_24_40_V2) || SA.CurrentDevice == SC_Device.SC_24_43_V2 || SA.CurrentDevice == SC_Device.SC_2_8_V2) ? 50 : 100) * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 100;
                            if (SA.SignID == 1) SA.SignID = 0;
                        }
                        else
                        {
                            SA.ResolutionBandwidth = 1000;
                            _spectrumPanel.RBWbool = false;
                            SA.RbwAuto = false;
                            SA.MinimumSpan = 100 * SA.ResolutionBandwidth;
                            if (_spectrumPanel.VBWbool) SA.VideoBandwidth = 100;
                            SA.TemporaryMessage = new object[] { "RBW value not supported with this device! ", 2000 };
                        }
                    }
                    else if (rbwIndex == RBWAUTO)
                    {
                        if (SA.CurrentDevice == SC_Device.SC_2_8_V2)
                        {
                            SA.Gain = 0;
                            refButtonState();
                            _level2Menu[SYSTEM_ID].Controls[REF_ID].Enabled = false;
                        }
                        if (SA.RbwAuto)
                        {
                            _spectrumPanel.RBWbool = false;
                        }
                        else
                        {
                            _spectrumPanel.RBWbool = true;
                            SA.RbwAuto = true;
                            if (SA.Family == SpectrumFamily.Sub3.ToString())
                            {
                                if (SA.Span >= 100000 && SA.CurrentDevice != SC_Device.None)
                                {
                                    SA.ResolutionBandwidth = 1000;
                                }
                                else if (SA.Span >= 30000) SA.ResolutionBandwidth = 300;
                                else if (SA.Span >= 10000) SA.ResolutionBandwidth = 100;
                                else if (SA.Span >= 3000) SA.ResolutionBandwidth = 30;
                                else SA.ResolutionBandwidth = 10;
                            }
                            else if (SA.Family == SpectrumFamily.V2.ToString())
                            {
                                if (SA.Span >= 100000)
                                {
                                    SA.ResolutionBandwidth = 1000;
                                }
                                else if (SA.Span >= 30000) SA.ResolutionBandwidth = 300;
                                else if (SA.Span >= 10) SA.ResolutionBandwidth = 100;
                                else SA.ResolutionBandwidth = 30;
                            }
                        }
                        if (SA.SignID == 1) SA.SignID = 0;
                    }
                }
                else
                {
                    ((SA_Button)((SA_Button)sender).Parent.Controls[i]).setSelected(false);
                }
            }
            if (SA.Span < SA.MinimumSpan)
            {
                SA.TemporaryMessage = new object[] { "Span changed", 2000 };
                SA.Span = SA.MinimumSpan;
            }
            _spectrumPanel.PropertyInEdit = SAProperty.RBW;
        }

        private void vbw_settings_click(object sender, EventArgs e)
        {
            int vbwIndex = ((SA_Button)sender).Parent.Controls.IndexOf((Control)sender);
            ((SA_Button)_level2Menu[FREQ_ID].Controls[VBW_ID]).setSelected(true, true);

            for (int i = 0; i < ((SA_Button)sender).Parent.Controls.Count; i++)
            {
                if (i == vbwIndex)
                {
                    if (vbwIndex == VBW1)
                    {
                        SA.VideoBandwidth = 1;
                        _spectrumPanel.VBWbool = false;
                        SA.VbwAuto = false;
                    }
                    else if (vbwIndex == VBW3)
                    {
                        SA.VideoBandwidth = 3;
                        _spectrumPanel.VBWbool = false;
                        SA.VbwAuto = false;
                    }
                    else if (vbwIndex == VBW10)
                    {
                        SA.VideoBandwidth = 10;
                        _spectrumPanel.VBWbool = false;
                        SA.VbwAuto = false;
                    }
                    else if (vbwIndex == VBW30)
                    {
                        SA.VideoBandwidth = 30;
                        _spectrumPanel.VBWbool = false;
                        SA.VbwAuto = false;
                    }
                    else if (vbwIndex == VBW100)
                    {
                        SA.VideoBandwidth = 100;
                        _spectrumPanel.VBWbool = false;
                        SA.VbwAuto = false;
                    }
                    else if (vbwIndex == VBWAUTO)
                    {
                        if (SA.VbwAuto)
                        {
                            _spectrumPanel.VBWbool = false;
                        }
                        else
                        {
                            _spectrumPanel.VBWbool = true;
                            SA.VbwAuto = true;

                            if (SA.Family == SpectrumFamily.Sub3.ToString())
                            {
                                if (SA.ResolutionBandwidth == 300)
                                {
                                    SA.VideoBandwidth = 30;
                                }
                                else if (SA.ResolutionBandwidth == 100)
                                {
                                    SA.VideoBandwidth = 10;
                                }
                                else if (SA.ResolutionBandwidth == 30)
                                {
                                    SA.VideoBandwidth = 3;
                                }
                                else
                                {
                                    SA.VideoBandwidth = 1;
                                }
                            }
                            else if (SA.Family == SpectrumFamily.V2.ToString())
                            {
                                if (SA.ResolutionBandwidth == 1000)
                                {
                                    SA.VideoBandwidth = 100;
                                }
                                else if (SA.ResolutionBandwidth == 300)
                                {
                                    SA.VideoBandwidth = 30;
                                }
                                else
                                {
                                    SA.VideoBandwidth = 10;
                                }
                            }
                        }
                    }
                }
                else
                {
                    ((SA_Button)((SA_Button)sender).Parent.Controls[i]).setSelected(false);
                }
            }
            _spectrumPanel.PropertyInEdit = SAProperty.VBW;
        }

        private void span_settings_click(object sender, EventArgs e)
        {
            int spanIndex = ((SA_Button)sender).Parent.Controls.IndexOf((Control)sender);

            if (spanIndex == MIN_SPAN_ID)
            {
                SA.Span = SA.MinimumSpan;
            }
            else if (spanIndex == MAX_SPAN_ID)
            {
                SA.Span = SA.MaximumFrequency - SA.MinimalFrequency;
            }

            if (SA.RbwAuto)
            {
                if (SA.Family == SpectrumFamily.Sub3.ToString())
                {
                    if (SA.Span >= 30000) SA.ResolutionBandwidth = 300;
                    else if (SA.Span >= 10000) SA.ResolutionBandwidth = 100;
                    else if (SA.Span >= 3000) SA.ResolutionBandwidth = 30;
                    else SA.ResolutionBandwidth = 10;
                }
                else if (SA.Family == SpectrumFamily.V2.ToString())
                {
                    if (SA.Span >= 100000)
                    {
                        SA.ResolutionBandwidth = 1000;
                    }
                    else if (SA.Span >= 30000) SA.ResolutionBandwidth = 300;
                    else SA.ResolutionBandwidth = 100;
                }
            }

            if (SA.VbwAuto)
            {
                if (SA.Family == SpectrumFamily.Sub3.ToString())
                {
                    if (SA.ResolutionBandwidth == 300)
                    {
                        SA.VideoBandwidth = 30;
                    }
                    else if (SA.ResolutionBandwidth == 100)
                    {
                        SA.VideoBandwidth = 10;
                    }
                    else if (SA.ResolutionBandwidth == 30)
                    {
                        SA.VideoBandwidth = 3;
                    }
                    else
                    {
                        SA.VideoBandwidth = 1;
                    }
                }
                else if (SA.Family == SpectrumFamily.V2.ToString())
                {
                    if (SA.ResolutionBandwidth == 1000)
                    {
                        SA.VideoBandwidth = 100;
                    }
                    else if (SA.ResolutionBandwidth == 300)
                    {
                        SA.VideoBandwidth = 30;
                    }
                    else
                    {
                        SA.VideoBandwidth = 10;
                    }
                }
            }
        }

        private void start_stop_settings_click(object sender, EventArgs e)
        {
            int startStopIndex = ((SA_Button)sender).Parent.Controls.IndexOf((Control)sender);
            setValueInput(true);

            if (startStopIndex == START_FREQ)
            {
                if (_spectrumPanel.PropertyInEdit == SAProperty.Start)
                {
                    _spectrumPanel.PropertyInEdit = SAProperty.None;
                    setValueInput(false);
                }
                else
                {
                    _spectrumPanel.PropertyInEdit = SAProperty.Start;
                }
                ((SA_Button)_level3Menu[FREQ_ID][STARTSTOP_ID].Controls[STOP_FREQ]).setSelected(false);
            }
            else if (startStopIndex == STOP_FREQ)
            {
                if (_spectrumPanel.PropertyInEdit == SAProperty.Stop)
                {
                    _spectrumPanel.PropertyInEdit = SAProperty.None;
                    setValueInput(false);
                }
                else
                {
                    _spectrumPanel.PropertyInEdit = SAProperty.Stop;
                }
                ((SA_Button)_level3Menu[FREQ_ID][STARTSTOP_ID].Controls[START_FREQ]).setSelected(false);
            }
            manageResize();
        }
        #endregion
    }
}
