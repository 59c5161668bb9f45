using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// The local copies of one device's curve files: folder CACHE_DIR\product\serial. sync copies
    /// the .scc/.rsc files of the device's drive that are not there yet; the copies made in this
    /// run are NewFiles, every cached file is in AllFiles.
    /// </summary>
    public class SC_FILE_STATUS
    {
        public string Product { get; private set; }
        public string Sernum { get; private set; }
        public string Drive { get; set; }
        public List<string> NewFiles { get; private set; } = new List<string>();

        public SC_FILE_STATUS(string product, string sernum, string drive)
        {
            Product = product;
            Sernum = sernum;
            Drive = drive;
        }

        private string Folder
        {
            get { return Path.Combine(SAMainWnd.CACHE_DIR, Product, Sernum); }
        }

        /// <summary>Devices that have a cache folder (their drive is not known yet).</summary>
        public static List<SC_FILE_STATUS> getLocalCache()
        {
            List<SC_FILE_STATUS> res = new List<SC_FILE_STATUS>();
            if (Directory.Exists(SAMainWnd.CACHE_DIR))
                foreach (DirectoryInfo product in new DirectoryInfo(SAMainWnd.CACHE_DIR).GetDirectories())
                    foreach (DirectoryInfo serial in product.GetDirectories())
                        res.Add(new SC_FILE_STATUS(product.Name, serial.Name, null));
            return res;
        }

        public List<string> AllFiles
        {
            get
            {
                if (!Directory.Exists(Folder))
                    return new List<string>();
                return Directory.GetFiles(Folder).Where(isCurve).OrderBy(f => f).ToList();
            }
        }

        public void sync()
        {
            if (Drive == null || !Directory.Exists(Drive))
                return;
            Directory.CreateDirectory(Folder);
            List<string> found = new List<string>();
            findCurves(Drive, found);
            foreach (string f in found)
            {
                string local = Path.Combine(Folder, Path.GetFileName(f));
                if (!File.Exists(local))
                {
                    File.Copy(f, local);
                    NewFiles.Add(local);
                }
            }
        }

        private static void findCurves(string dir, List<string> found)
        {
            try
            {
                found.AddRange(Directory.GetFiles(dir).Where(isCurve));
                foreach (string d in Directory.GetDirectories(dir))
                    findCurves(d, found);
            }
            catch (UnauthorizedAccessException)
            {
                // System folders of the drive cannot be listed.
            }
        }

        private static bool isCurve(string path)
        {
            string ext = Path.GetExtension(path).ToLower();
            return ext == ".scc" || ext == ".rsc";
        }

        /// <summary>The paths each in quotes, one after the other: "a""b".</summary>
        public string getFileString(string[] files)
        {
            return string.Concat(files.Select(f => "\"" + f + "\""));
        }

        public override string ToString()
        {
            return Product + " " + Sernum;
        }
    }
}
