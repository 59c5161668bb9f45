using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// A report of measurement sites. The fields of every site are clones of the template's.
    /// A template file holds one field per line: TAG;Name;Value;Enabled;Editable;Decimal
    /// (the last three true or false); other lines, such as a heading line, are skipped.
    /// </summary>
    public class SMR
    {
        public const String REPORT_FILE = "report.html";

        static readonly String[] DEFAULT_TEMPLATE =
        {
            "Level;Level [dBm];;true;false;false",
            "MarkerFreq;Marker frequency;;true;false;false",
            "Latitude;Latitude;;true;false;false",
            "Longitude;Longitude;;true;false;false",
            "Altitude;Altitude [m];;true;false;false",
            "Device;Device;;true;false;false",
            "Comment;Comment;;true;true;false"
        };

        String _title;
        List<SMR_ATTR> _template = new List<SMR_ATTR>();
        List<SMR_SITE> _sites = new List<SMR_SITE>();

        public SMR(String title, String templateFile)
        {
            _title = title;
            String[] lines = templateFile == null ? DEFAULT_TEMPLATE : File.ReadAllLines(templateFile);
            foreach (String line in lines)
            {
                String[] f = line.Split(';');
                bool enabled, editable, isDecimal;
                if (f.Length != 6 || !bool.TryParse(f[3].Trim(), out enabled) || !bool.TryParse(f[4].Trim(), out editable) || !bool.TryParse(f[5].Trim(), out isDecimal))
                {
                    continue;
                }
                SMR_ATTR attr = new SMR_ATTR(f[0].Trim(), f[1].Trim(), f[2].Trim(), enabled);
                attr.Editable = editable;
                attr.Decimal = isDecimal;
                _template.Add(attr);
            }
        }

        public String Title
        {
            get
            {
                return _title;
            }
        }
        public List<SMR_SITE> Sites
        {
            get
            {
                return _sites;
            }
        }

        public SMR_SITE getSite(String key)
        {
            return _sites.Find(s => s.Key == key);
        }

        /// <summary>
        /// Adds a site with fresh copies of the template's fields; the comment goes to the
        /// template's Comment field, when it has one.
        /// </summary>
        public void addSite(String key, DateTime date, System.Drawing.Bitmap image, String comment, SCC_IMPORT source)
        {
            SMR_SITE site = new SMR_SITE(key, date, image, source, _template);
            site.setFieldValue("Comment", comment);
            _sites.Add(site);
        }

        /// <summary>
        /// Writes the report as HTML with one PNG image per site into the folder and returns
        /// the path of the HTML file.
        /// </summary>
        public String createReport(String tempDir)
        {
            Directory.CreateDirectory(tempDir);
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(_title) + "</title></head>\r\n<body>\r\n");
            html.Append("<h1>" + WebUtility.HtmlEncode(_title) + "</h1>\r\n");
            for (int i = 0; i < _sites.Count; i++)
            {
                SMR_SITE site = _sites[i];
                String imageFile = "site" + (i + 1) + ".png";
                // Saved through a managed stream, so the path is opened like the HTML file (a file
                // name given to Image.Save goes to GDI+ as it is).
                using (FileStream stream = File.Create(Path.Combine(tempDir, imageFile)))
                {
                    site.Image.Save(stream, ImageFormat.Png);
                }
                html.Append("<h2>" + WebUtility.HtmlEncode(site.Key) + "</h2>\r\n");
                html.Append("<p>" + WebUtility.HtmlEncode(site.Date.ToString()) + " &mdash; " + WebUtility.HtmlEncode(site.Source.FullSccPath) + "</p>\r\n");
                html.Append("<img src=\"" + imageFile + "\" alt=\"" + WebUtility.HtmlEncode(site.Key) + "\">\r\n<table>\r\n");
                foreach (SMR_ATTR attr in site.Fields)
                {
                    if (attr.Enabled)
                    {
                        html.Append("<tr><th align=\"left\">" + WebUtility.HtmlEncode(attr.Name) + "</th><td>" + WebUtility.HtmlEncode(attr.Value) + "</td></tr>\r\n");
                    }
                }
                html.Append("</table>\r\n");
            }
            html.Append("</body></html>\r\n");
            String path = Path.Combine(tempDir, REPORT_FILE);
            File.WriteAllText(path, html.ToString());
            return path;
        }
    }
}
