using System;
using System.Collections.Generic;
using System.Drawing;

namespace SpectrumAnalyzerControl
{
    /// <summary>
    /// One report entry: an imported curve with its spectrum image and its own copies of the
    /// template's fields.
    /// </summary>
    public class SMR_SITE
    {
        List<SMR_ATTR> _fields = new List<SMR_ATTR>();

        public SMR_SITE(String key, DateTime date, Image image, SCC_IMPORT source, List<SMR_ATTR> template)
        {
            Key = key;
            Date = date;
            Image = image;
            Source = source;
            foreach (SMR_ATTR attr in template)
            {
                _fields.Add(attr.clone());
            }
        }

        public String Key { get; private set; }
        public DateTime Date { get; private set; }
        public Image Image { get; set; }
        public SCC_IMPORT Source { get; private set; }
        public List<SMR_ATTR> Fields
        {
            get
            {
                return _fields;
            }
        }

        /// <summary>
        /// Sets the field with the given tag under the field's own rules; a tag the template
        /// does not hold is ignored.
        /// </summary>
        public void setFieldValue(String field, String value)
        {
            SMR_ATTR attr = _fields.Find(a => a.TAG == field);
            if (attr != null)
            {
                attr.Value = value;
            }
        }
    }
}
