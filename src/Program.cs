using System;
using System.IO;
using System.Windows.Forms;

namespace SpectrumAnalyzerControl
{
    static class Program
    {
        /// <summary>
        /// Loads the settings and opens the start-up dialog, or, given curve or monitoring files (as a
        /// double-click on them does), the main window on those files.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            SimpleSettings.AppSettings.Refresh();
            // Settings and the default save paths are written here without creating the folder.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), AppRes.AppName));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0)
                // Several paths go as the quoted list "a""b" that the main window splits.
                Application.Run(new SAMainWnd(args.Length == 1 ? args[0] : "\"" + String.Join("\"\"", args) + "\"", ""));
            else
                Application.Run(new StartupDialog());
        }
    }
}
