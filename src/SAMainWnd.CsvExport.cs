/*
 * Filters files dragged onto the window by extension, opens a developer dialog, and exports the
 * imported scan traces in SA.ImportedFiles to CSV. Both export methods build the same text in a
 * StringBuilder: a "sep=" line, then a header row of frequencies (X divided by 1000), then per
 * scan a row of quoted name and time, a trace label and levels (Y plus SA.RefOffset) chosen by
 * SA.HoldMode. scc_csv writes one file per imported scan, while rsc_csv writes one file per run of
 * scans that share a name prefix. Output goes to AppSettings.LastFilePath when set, else
 * Documents\AppName.
 */
using System;
using System.Windows.Forms;
using System.Text;
using SimpleSettings;
using System.IO.Ports;
using SpectrumAnalyzerControl;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Globalization;

namespace SpectrumAnalyzerControl {
    public partial class SAMainWnd : System.Windows.Forms.Form {
        #region File handling
        /// <summary>
        /// Copy is offered only when every dropped path ends, after its last '.', in gpx, scc or
        /// SpectrumMonitor.FILE_EXTENSION, compared in lower case; one unmatched path rejects the
        /// whole drop. For example "scan.v2.SCC" splits to a last part "SCC", which lowers to "scc"
        /// and is accepted, while a path with no dot compares its whole text.
        /// </summary>
        private void SAMainWnd_DragEnter(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                bool allAccepted = true;
                foreach (string s in files) {
                    string[] parts = s.Split('.');
                    if (parts[parts.Length - 1].ToLower() != "gpx" && parts[parts.Length - 1].ToLower() != "scc" && parts[parts.Length - 1].ToLower() != SpectrumMonitor.FILE_EXTENSION) {
                        allAccepted = false;
                    }
                }
                if (allAccepted) {
                    e.Effect = DragDropEffects.Copy;
                }
                else {
                    e.Effect = DragDropEffects.None;
                }
            }
            else {
                e.Effect = DragDropEffects.None;
            }
        }
        /// <summary>
        /// Show opens the dialog without blocking, so this form stays usable while it is open; the
        /// dialog gets the spectrum panel, SA and this form.
        /// </summary>
        private void _bDevMenu_Click(object sender, EventArgs e) {
            DevDlg devDlg = new DevDlg(this._spectrumPanel, SA, this);

            devDlg.Show();
        }

        //Write in csv format
        private void scc_csv() {
            // Each imported scan gets its own CSV with its own header row built from that scan's
            // points.
            foreach (SCC_IMPORT sccFileContents in SA.ImportedFiles) {
                //Write header in csv format
                var csv = new StringBuilder();
                DateTime currentDateTime = DateTime.Now;
                string delim;
                delim = ",";

                // A first line of "sep=," is the convention Excel reads to pick the delimiter, so
                // the columns split the same under any regional list separator.
                csv.Append("\"sep="+ delim +"\"\r\nfile name" + delim + "time" + delim + "trace");
                for (int i = 0; i < sccFileContents.Points.Length; i++) {
                    if (SA.Family == SpectrumFamily.Sub3.ToString()) {
                        // X is divided by 1000 and printed with three decimals in invariant
                        // culture, so the header always uses a '.' decimal point; for example X =
                        // 2400500 gives "2400.500".
                        csv.Append(delim + ((float)sccFileContents.Points[i].X / 1000).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else {
                        csv.Append(delim + ((float)sccFileContents.Points[i].X / 1000).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                    }

                }
                csv.Append("\r\n");

                // The title joins file name, device prefix and the time to the second, e.g.
                // "scan1_PFX_2024_01_31_14_05_09.csv" in form.
                string Title = sccFileContents.FileName + "_" + AppRes.DevicePreffix + "_" + currentDateTime.ToString("yyyy_MM_dd_HH_mm_ss") + ".csv";
                // Name and time are wrapped in quotes so a comma inside either stays in one cell.
                csv.Append("\"" + sccFileContents.FileName + "\"" + delim);
                csv.Append("\"" + sccFileContents.SccTime.ToString() + "\"" + delim);

                if (SA.HoldMode == ValueHoldMode.None) {
                    csv.Append("\"normal\"");
                    for (int i = 0; i < sccFileContents.Points.Length; i++) {
                        // Each level is shifted by SA.RefOffset, so with Y = -85.5 and RefOffset =
                        // 10 the cell reads -75.5; values line up with the frequency header by
                        // index.
                        csv.Append(delim + (sccFileContents.Points[i].Y + SA.RefOffset));
                    }
                }
                else if (SA.HoldMode == ValueHoldMode.MaxHold) {
                    csv.Append("\"maxhold\"");
                    for (int i = 0; i < sccFileContents.MaxHoldPoints.Length; i++) {
                        csv.Append(delim + (sccFileContents.MaxHoldPoints[i].Y + SA.RefOffset));
                    }
                }
                else if (SA.HoldMode == ValueHoldMode.MinHold) {
                    ;
                }
                else if (SA.HoldMode == ValueHoldMode.MinMaxHold) {
                    // MinMaxHold writes three rows; the maxhold and minhold rows start with two
                    // blank cells so their labels fall under the "trace" column.
                    csv.Append("\"normal\"");
                    for (int i = 0; i < sccFileContents.Points.Length; i++) {
                        csv.Append(delim + (sccFileContents.Points[i].Y + SA.RefOffset));
                    }
                    csv.Append("\r\n");
                    csv.Append(" " + delim + " " + delim + "maxhold");
                    for (int i = 0; i < sccFileContents.MaxHoldPoints.Length; i++) {
                        csv.Append(delim + (sccFileContents.MaxHoldPoints[i].Y + SA.RefOffset));
                    }
                    csv.Append("\r\n");
                    csv.Append(" " + delim + " " + delim + "minhold");
                    for (int i = 0; i < sccFileContents.MinHoldPoints.Length; i++) {
                        csv.Append(delim + (sccFileContents.MinHoldPoints[i].Y + SA.RefOffset));
                    }
                }
                csv.Append("\r\n");
                if (SA.Overlay != null) {
                    Title = sccFileContents.FileName + "_" + AppRes.DevicePreffix + "_Overlay_Max_Hold_" + currentDateTime.ToString("yyyy_MM_dd_HH_mm_ss") + ".csv";
                }
                // File.WriteAllText does not create folders, so the chosen folder must exist or
                // the write throws DirectoryNotFoundException.
                string filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\" + AppRes.AppName;
                if (AppSettings.LastFilePath != "") {
                    filePath = AppSettings.LastFilePath;
                }
                System.IO.File.WriteAllText(filePath + @"\" + Title, csv.ToString());
            }
        }
        //Write in csv format
        private void rsc_csv() {
            //Write header in csv format
            var csv = new StringBuilder();
            // A single timestamp is taken here and reused for titles until a new group starts.
            DateTime currentDateTime = DateTime.Now;
            string delim;
            delim = ",";

            csv.Append("\"sep=" + delim + "\"\r\nfile name" + delim + "time" + delim + "trace");
            // The header frequencies come from the first imported scan, so ImportedFiles must hold
            // at least one entry or this index throws.
            for (int i = 0; i < SA.ImportedFiles[0].Points.Length; i++) {
                if (SA.Family == SpectrumFamily.Sub3.ToString()) {
                    csv.Append(delim + ((float)SA.ImportedFiles[0].Points[i].X / 1000).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                }
                else {
                    csv.Append(delim + ((float)SA.ImportedFiles[0].Points[i].X / 1000).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                }

            }
            csv.Append("\r\n");

            // The prefix is the text before the first space; "Site A 1" gives "Site", and a name
            // with no space is its own prefix.
            string groupName = SA.ImportedFiles[0].FileName.Split(' ')[0];
            string Title = groupName + "_" + AppRes.DevicePreffix + "_Overlay_Max_Hold_" + currentDateTime.ToString("yyyy_MM_dd_HH_mm_ss") + ".csv";
            string filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\" + AppRes.AppName;

            // Grouping compares each scan only with the group before it, so scans sharing a prefix
            // must be adjacent to share a CSV; prefixes in the order A, B, A lead to three writes.
            foreach (SCC_IMPORT sccFileContents in SA.ImportedFiles) {

                // Files are grouped by the part of the name before the first space (the whole
                // name when it has none). groupName holds the current group; when a file's prefix
                // differs from it, the rows gathered so far are written under the old Title and a
                // new CSV is started.
                if (sccFileContents.FileName.Split(' ')[0] != groupName) {

                    if (SA.Overlay != null) {
                        Title = groupName + "_" + AppRes.DevicePreffix + "_Overlay_Max_Hold_" + currentDateTime.ToString("yyyy_MM_dd_HH_mm_ss") + ".csv";
                    }
                    if (AppSettings.LastFilePath != "") {
                        filePath = AppSettings.LastFilePath;
                    }
                    // This writes the finished group before its rows are dropped and a fresh
                    // builder is started.
                    System.IO.File.WriteAllText(filePath + @"\" + Title, csv.ToString());

                    groupName = sccFileContents.FileName.Split(' ')[0];
                    Title = groupName + "_" + AppRes.DevicePreffix + "_Overlay_Max_Hold_" + currentDateTime.ToString("yyyy_MM_dd_HH_mm_ss") + ".csv";
                    csv = new StringBuilder();
                    currentDateTime = DateTime.Now;

                    csv.Append("\"sep=" + delim + "\"\r\nfile name" + delim + "time" + delim + "trace");
                    // The new group's header takes its frequencies from the first scan of that
                    // group rather than from ImportedFiles[0].
                    for (int i = 0; i < sccFileContents.Points.Length; i++) {
                        if (SA.Family == SpectrumFamily.Sub3.ToString()) {
                            csv.Append(delim + ((float)sccFileContents.Points[i].X / 1000).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                        }
                        else {
                            csv.Append(delim + ((float)sccFileContents.Points[i].X / 1000).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                        }

                    }
                    csv.Append("\r\n");
                }
                csv.Append("\"" + sccFileContents.FileName + "\"" + delim);
                csv.Append("\"" + sccFileContents.SccTime.ToString() + "\"" + delim);

                if (SA.HoldMode == ValueHoldMode.None) {
                    csv.Append("\"normal\"");
                    for (int i = 0; i < sccFileContents.Points.Length; i++) {
                        csv.Append(delim + (sccFileContents.Points[i].Y + SA.RefOffset));
                    }
                }
                else if (SA.HoldMode == ValueHoldMode.MaxHold) {
                    csv.Append("\"maxhold\"");
                    for (int i = 0; i < sccFileContents.MaxHoldPoints.Length; i++) {
                        csv.Append(delim + (sccFileContents.MaxHoldPoints[i].Y + SA.RefOffset));
                    }
                }
                else if (SA.HoldMode == ValueHoldMode.MinHold) {
                    ;
                }
                else if (SA.HoldMode == ValueHoldMode.MinMaxHold) {
                    csv.Append("\"normal\"");
                    for (int i = 0; i < sccFileContents.Points.Length; i++) {
                        csv.Append(delim + (sccFileContents.Points[i].Y + SA.RefOffset));
                    }
                    csv.Append("\r\n");
                    csv.Append(" " + delim + " " + delim + "maxhold");
                    for (int i = 0; i < sccFileContents.MaxHoldPoints.Length; i++) {
                        csv.Append(delim + (sccFileContents.MaxHoldPoints[i].Y + SA.RefOffset));
                    }
                    csv.Append("\r\n");
                    csv.Append(" " + delim + " " + delim + "minhold");
                    for (int i = 0; i < sccFileContents.MinHoldPoints.Length; i++) {
                        csv.Append(delim + (sccFileContents.MinHoldPoints[i].Y + SA.RefOffset));
                    }
                }
                csv.Append("\r\n");
            }

            // The last group is never flushed inside the loop, so this final write always saves
            // it.
            if (AppSettings.LastFilePath != "") {
                filePath = AppSettings.LastFilePath;
            }
            System.IO.File.WriteAllText(filePath + @"\" + Title, csv.ToString());
        }
        #endregion File handling

        /// <summary>
        /// Components created by the designer are disposed only on an explicit Dispose (disposing
        /// true), before the base form releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
